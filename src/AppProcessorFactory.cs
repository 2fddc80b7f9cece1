/*
 * Maps processor names to creation delegates and to created processor instances, both kept in
 * static dictionaries for the life of the process. RegisterProcessor fills the delegate map. The
 * string overload only runs a registered delegate. The view-model overload derives two names and
 * reuses a cached instance when it can; otherwise it finds a delegate, or a type by reflection,
 * then creates the instance and caches it.
 */
namespace Pegasus.Client.Modules.AppBase
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Linq;

  using Microsoft.Extensions.Logging;

  using Pegasus.Client.Core.ViewObjects;
  using Pegasus.Common.Utilities;

  /// <summary>
  /// The app processor factory.
  /// </summary>
  public static class AppProcessorFactory
  {
    #region Statics and Readonly

    private static readonly Dictionary<string, Func<IAppProcessor>> ProcessorCreators = new Dictionary<string, Func<IAppProcessor>>();

    /// <summary>
    /// Instances cached by the view-model overload, so later calls that resolve to the same name
    /// get the same object.
    /// </summary>
    private static readonly Dictionary<string, IAppProcessor> Processors = new Dictionary<string, IAppProcessor>();

    private static readonly ILogger Logger = CommonLogger.GetCurrent(typeof(AppProcessorFactory));

    #endregion

    #region Public Methods and Operators

    /// <summary>
    /// The create app processor.
    /// </summary>
    /// <param name="processorName">
    /// The app processor name.
    /// </param>
    /// <returns>
    /// The <see cref="IAppProcessor"/>.
    /// </returns>
    public static IAppProcessor CreateAppProcessor(string processorName)
    {
      IAppProcessor result = null;
      // Unknown names give null, and each call runs the delegate again without reading or filling
      // the instance cache.
      if (ProcessorCreators.TryGetValue(processorName, out var processorCreator))
      {
        result = processorCreator();
      }

      return result;
    }

    /// <summary>
    /// The create app processor.
    /// </summary>
    /// <param name="viewModel">
    /// The view model.
    /// </param>
    /// <typeparam name="T">
    /// Type of model
    /// </typeparam>
    /// <returns>
    /// The <see cref="IAppProcessor"/>.
    /// </returns>
    public static IAppProcessor CreateAppProcessor<T>(ViewModelBase<T> viewModel) where T : SpectralDataInfo
    {
      // The suffix is "HistoryProcessor" for history data and "MeasureProcessor" otherwise, so an
      // ApplicationType of "Abc" measured live gives "AbcMeasureProcessor". The major-type name is
      // the fallback.
      var majorTypeProcessorName = (viewModel.IsFromHistory ? viewModel.ApplicationMajorType + "History" : viewModel.ApplicationMajorType + "Measure") + "Processor";
      var processorName = (viewModel.IsFromHistory ? viewModel.ApplicationType + "History" : viewModel.ApplicationType + "Measure") + "Processor";
      if (Processors.TryGetValue(processorName, out var processorEntity))
      {
        Logger.LogDebug(processorName + " exists, return it.");
        return processorEntity;
      }

      if (Processors.TryGetValue(majorTypeProcessorName, out processorEntity))
      {
        Logger.LogDebug(majorTypeProcessorName + " exists, return it.");
        return processorEntity;
      }

      var selectedProcessorName = processorName;
      // A delegate for the specific name wins over one for the major-type name; when the
      // major-type delegate is used, selectedProcessorName still holds the specific name, so the
      // instance is cached under that.
      if (!ProcessorCreators.TryGetValue(processorName, out var processorCtor) && !ProcessorCreators.TryGetValue(majorTypeProcessorName, out processorCtor))
      {
        // Searches only the assembly of the view model's runtime type, comparing names without
        // regard to case, and takes the first match.
        var processorType = viewModel.GetType().Assembly.GetTypes().FirstOrDefault(
                    i => (i.Name.ToUpper() == selectedProcessorName.ToUpper()));
        if (processorType == null)
        {
          processorType = viewModel.GetType().Assembly.GetTypes().FirstOrDefault(
                        i => (i.Name.ToUpper() == majorTypeProcessorName.ToUpper()));
          if (processorType == null)
          {
            throw new Exception("Can not find the processor for " + viewModel.ApplicationType);
          }

          selectedProcessorName = majorTypeProcessorName;
        }

        Logger.LogDebug("processor " + processorType.FullName + " found.");
        // The found type needs a public parameterless constructor for Activator.CreateInstance;
        // storing the delegate lets later lookups skip the assembly scan.
        processorCtor = () => (IAppProcessor)Activator.CreateInstance(processorType);
        ProcessorCreators.Add(selectedProcessorName, processorCtor);
      }

      processorEntity = processorCtor();
      Logger.LogDebug("processor " + selectedProcessorName + " created.");
      Processors.Add(selectedProcessorName, processorEntity);
      return processorEntity;
    }

    /// <summary>
    /// The register app processor.
    /// </summary>
    /// <param name="processorName">
    /// The app processor name.
    /// </param>
    /// <param name="createProcessor">
    /// The create app processor Method
    /// </param>
    public static void RegisterProcessor(string processorName, Func<IAppProcessor> createProcessor)
    {
      // Registering an existing name replaces its delegate, but an instance already cached in
      // Processors under that name is still returned by the view-model overload.
      if (!ProcessorCreators.ContainsKey(processorName))
      {
        ProcessorCreators.Add(processorName, createProcessor);
      }
      else
      {
        ProcessorCreators[processorName] = createProcessor;
      }
    }

    #endregion
  }
}
