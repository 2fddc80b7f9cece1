/*
 * Loads a saved experiment's measurement history into a spectral-data view and handles signing,
 * signature verification and tag management for it. OnNavigatedTo reads the "LoadedExperiment"
 * parameter, subscribes to the measurement query event and starts an asynchronous query.
 * HandleHistoryQueryEvent then sorts and stores the results, converts them, fills the view model
 * and raises OnUpdateExperimentWithHistoryData. Sign and Verify each subscribe to a reply event
 * that their handler unsubscribes. The _isAvaibleToExit and _isDataChanged flags are shared with
 * OnNavigatedFrom, which waits on them before unsubscribing and calling CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Client.Modules.AppBase
{
  /// <summary>
  /// T is the spectral data type kept in the view model's list, and T1 is the view model type;
  /// subclasses supply GetSpectralDataList to turn MeasurementTOs into T items.
  /// </summary>
  public abstract class AppHistoryProcessorBase<T, T1> : AppProcessorBase<T, T1>, IAppHistoryProcessor
    where T : SpectralDataInfo
    where T1 : ViewModelBase<T>
  {
    public delegate void OnUpdateExperimentWithHistoryDataDelegate(List<MeasurementTO> measurementTos);

    /// <summary>
    /// Raised once per successful, non-empty history query, with the measurement list after any
    /// conversion in UpdateDataOnExperimentLoaded.
    /// </summary>
    public event OnUpdateExperimentWithHistoryDataDelegate OnUpdateExperimentWithHistoryData;
    /// <summary>
    /// Assigned only while null, so the first load sets it and CleanUp resets it to default(T) for
    /// the next experiment.
    /// </summary>
    public T FirstSampleSpectralData { get; protected set; }

    public T LastSampleSpectralData { get; protected set; }

    private ManualResetEvent mre = new ManualResetEvent(false);

    protected AppHistoryProcessorBase(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
      IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient,
      ISignatureEngineClient signatureEngineClient)
      : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
    {
    }

    public override void SetupViewModel<T0>(ViewModelBase<T0> viewModel)
    {
      // Returning early when ViewModel is already set keeps the event handler and header commands
      // from being wired twice when the view is set up again.
      if (ViewModel != null)
        return;

      base.SetupViewModel(viewModel);

      this.OnUpdateExperimentWithHistoryData += ViewModel.UpdateExperimentWithHistoryData;

      // Each header command binds the passed viewModel's action together with its matching Can*
      // method as the CanExecute check.
      HeaderViewModel.ManageTagsCommand = new Prism.Commands.DelegateCommand(viewModel.ManageTags, viewModel.CanManageTags);
      HeaderViewModel.SignCommand = new Prism.Commands.DelegateCommand(viewModel.Sign, viewModel.CanSign);
      HeaderViewModel.VerifyCommand = new Prism.Commands.DelegateCommand(viewModel.Verify, viewModel.CanVerify);
    }

    public override void GoBack()
    {
      RegionManager.RequestNavigate("ContentRegion", "ExperimentListView");
    }

    public override void SubscribeEvents()
    {
      // Paired with UnsubscribeEvents, which OnNavigatedFrom calls.
      EventAggregator.GetEvent<PubSubEvent<IMeasurementQueryEvent>>().Subscribe(HandleHistoryQueryEvent);
    }

    /// <summary>
    /// A failed query is ignored. A successful one appends its results sorted by ascending
    /// DateTime, so the earliest measurement comes first and FirstSampleSpectralData is the
    /// earliest sample.
    /// </summary>
    public virtual void HandleHistoryQueryEvent(IMeasurementQueryEvent measurementQueryEvent)
    {
      if (measurementQueryEvent.IsSucceeded)
      {
        MeasurementTOs.AddRange(measurementQueryEvent.MeasurementResults.OrderBy(i => i.DateTime).ToList());

        // An empty result is logged and stops here, before any view update runs or the event is
        // raised.
        if (MeasurementTOs == null || MeasurementTOs.Count == 0)
        {
          Logger.LogError($"Can not find the history data for experiment {ExperimentId}");
          return;
        }

        ProcessAnalysisResult();

        // Must run before the last line, because it fills FirstSampleSpectralData, and before the
        // event is raised, because it may replace MeasurementTOs with converted items.
        UpdateDataOnExperimentLoaded();

        UpdateMenuStateOnExperimentLoaded();

        UpdatePlotViewsOnDataLoaded();

        OnUpdateExperimentWithHistoryData?.Invoke(MeasurementTOs);

        // Becomes null when no spectral data item has IsSample set.
        ViewModel.SelectedSpectralData = FirstSampleSpectralData;
      }
    }

    public void Sign()
    {
      var parameters = new DialogParameters();
      DialogService.ShowSignDialog(parameters, SignDialogCallback);
    }

    private void SignDialogCallback(IDialogResult result)
    {
      // A missing "VerifyResult" entry counts the same as false, so only an explicit true goes on
      // to sign.
      var verifyPassed = result.Parameters.TryGetValue("VerifyResult", out bool verifyResult) && verifyResult;

      if (verifyPassed)
      {
        // When an entry is missing, TryGetValue leaves reason or name as null, and that value is
        // passed on to signing.
        result.Parameters.TryGetValue("ReasonString", out string reason);
        result.Parameters.TryGetValue("Username", out string name);

        SignExperiment(SelectedExperiment.Id, name, reason);
      }
      else
      {
        // An audit entry is written only when the dialog closed with Cancel; other unverified
        // results just allow exit.
        if (result.Result == ButtonResult.Cancel)
        {
          var message = "The signature for Experiment \"" + ExperimentName + "\" is cancelled.";
          var additionalInfo = new List<string>() { message, "", "" };
          GlobalSettings.SecurityService.AddAuditEvent(SecurityInterfaces.AuditEventId.ElectronicSignatureCancel, SecurityInterfaces.AuditEventCategory.ElectronicSignature,
            SecurityInterfaces.AuditEventSeverity.Low, additionalInfo, "", Guid.NewGuid(), "Signature");
        }

        // Setting this ends the wait loop in OnNavigatedFrom.
        _isAvaibleToExit = true;
      }
    }

    private void SignExperiment(System.Guid id, string userName, string reason)
    {
      // Subscribes only for the duration of one signing; HandleExperimentSignedEvent unsubscribes
      // itself in its finally block, so each call to SignExperiment must pair with exactly one
      // signed event or later events reach a stale handler.
      EventAggregator.GetEvent<PubSubEvent<IExperimentSignedEvent>>().Subscribe(HandleExperimentSignedEvent);
      SignatureEngineClient.SignExperiment(SelectedExperiment.Id, userName, reason);
    }

    /// <summary>
    /// On success, the notification is queued on the UI thread and an ExperimentSign audit entry is
    /// written. A failed event writes nothing. If anything in the try block throws, the catch
    /// writes the same audit entry.
    /// </summary>
    private void HandleExperimentSignedEvent(IExperimentSignedEvent message)
    {
      try
      {
        if (message.IsSucceeded)
        {
          Extensions.RunOnUI(() =>
          {
            DialogService.ShowNotification(Strings.VerifySignedExperiment, Strings.SuccessfullySignedExperiment + ExperimentName);
          });
          var auditMessage = "Experiment " + ExperimentName + ".";
          var additionalInfo = new List<string>() { auditMessage, message.Reason, "" };
          GlobalSettings.SecurityService.AddAuditEvent(SecurityInterfaces.AuditEventId.ExperimentSign, SecurityInterfaces.AuditEventCategory.ElectronicSignature,
            SecurityInterfaces.AuditEventSeverity.Low, additionalInfo, "", Guid.NewGuid(), "Signature");
        }
      }
      catch (Exception ex)
      {
        var auditMessage = "Experiment " + ExperimentName + ".";
        var additionalInfo = new List<string> { auditMessage, message.Reason, "" };
        GlobalSettings.SecurityService.AddAuditEvent(SecurityInterfaces.AuditEventId.ExperimentSign, SecurityInterfaces.AuditEventCategory.ElectronicSignature,
          SecurityInterfaces.AuditEventSeverity.Low, additionalInfo, "", Guid.NewGuid(), "Signature");
      }
      finally
      {
        // Runs on success, failure and exception alike, so the handler lasts for one signing and
        // exit is always allowed afterwards.
        EventAggregator.GetEvent<PubSubEvent<IExperimentSignedEvent>>().Unsubscribe(HandleExperimentSignedEvent);
        _isAvaibleToExit = true;
      }
    }

    public void Verify()
    {
      // This is a one-shot subscription; HandleExperimentVerifiedEvent removes it once it has
      // queued the dialog.
      EventAggregator.GetEvent<PubSubEvent<IExperimentVerifiedEvent>>().Subscribe(HandleExperimentVerifiedEvent);
      SignatureEngineClient.VerifyExperiment(SelectedExperiment.Id);
    }

    /// <summary>
    /// There are three outcomes. If signatures exist, the dialog lists them newest first and marks
    /// Signed from LastSignature.IsValid. An unsigned experiment or a failed verification shows
    /// Signed false with no signature list.
    /// </summary>
    private void HandleExperimentVerifiedEvent(IExperimentVerifiedEvent experimentVerifiedEvent)
    {
      if (experimentVerifiedEvent.IsSucceeded)
      {
        if (experimentVerifiedEvent.ElectronicSignature.Signatures.Any())
        {
          var parameters = new DialogParameters
                       {
                         { "Title", Strings.SignatureLog },
                         { "Name", ExperimentName },
                         {
                           "Signatures", experimentVerifiedEvent.ElectronicSignature.Signatures?.OrderByDescending(r => r.SignAt)
                                                                 .ToList()
                         },
                         { "Signed", experimentVerifiedEvent.ElectronicSignature.LastSignature.IsValid }
                       };

          Extensions.RunOnUI(() =>
          {
            DialogService.ShowSignatureOverviewDialog(parameters);
          });

        }
        else // not signed
        {
          var parameters = new DialogParameters
                       {
                         { "Title", Strings.SignatureLog },
                         { "Name", ExperimentName },
                         { "Signed", false }
                       };

          Extensions.RunOnUI(() =>
          {
            DialogService.ShowSignatureOverviewDialog(parameters);
          });
        }
      }
      else
      {
        var parameters = new DialogParameters
                     {
                       { "Title", Strings.SignatureLog },
                       { "Name", ExperimentName },
                       { "Signed", false }
                     };

        Extensions.RunOnUI(() =>
        {
          DialogService.ShowSignatureOverviewDialog(parameters);
        });
      }

      EventAggregator.GetEvent<PubSubEvent<IExperimentVerifiedEvent>>().Unsubscribe(HandleExperimentVerifiedEvent);
    }

    /// <summary>
    /// MeasurementTOs is replaced with converted data only when an experiment is selected, the list
    /// is non-empty and the validator reports it as not yet converted; spectral data is then built
    /// from the list by the subclass.
    /// </summary>
    protected virtual void UpdateDataOnExperimentLoaded()
    {
      if (SelectedExperiment != null && MeasurementTOs.Count > 0 && !EvbeRenOne.Client.Core.Domain.Importer.Validater.IsConvertedMeasurement(MeasurementTOs))
      {
        var converter = new EvbeRenOne.Client.Core.Domain.Importer.DataViewerImporter(DataEngineClient);
        var converted = converter.ConvertMeasurements(MeasurementTOs);

        // Clear followed by AddRange keeps the same list instance, so every holder of
        // MeasurementTOs sees the converted items.
        MeasurementTOs.Clear();
        MeasurementTOs.AddRange(converted);
      }

      var convertedSpectralDataList = GetSpectralDataList();

      // get first sample
      var sampleSpectralData = convertedSpectralDataList.FirstOrDefault(i => i.IsSample);
      if (FirstSampleSpectralData == null)
      {
        FirstSampleSpectralData = sampleSpectralData;
      }

      // get last sample
      sampleSpectralData = convertedSpectralDataList.LastOrDefault(i => i.IsSample);
      // LastOrDefault returns the last item flagged IsSample; with a single sample, first and last
      // are the same object.
      if (LastSampleSpectralData == null)
      {
        LastSampleSpectralData = sampleSpectralData;
      }

      // The items are appended, not swapped in, and the view model's collection is changed only on
      // the UI thread.
      Extensions.RunOnUI(() => { ViewModel.SpectralDataList.AddRange(convertedSpectralDataList); });
    }

    protected abstract List<T> GetSpectralDataList();

    protected virtual void UpdateMenuStateOnExperimentLoaded()
    {
      // Export availability is checked again now that measurement data has been loaded.
      HeaderViewModel.ExportCommand.RaiseCanExecuteChanged();
    }

    protected override void UpdatePlotViewsOnDataLoaded()
    {
    }

    public void ManageTags()
    {
      var parameters = new DialogParameters
      {
        { "Experiment", SelectedExperiment },
      };

      DialogService.ShowManageTagsDialog(parameters);
    }

    public bool CanManageTags()
    {
      // Returns false for a missing experiment or one whose Id is Guid.Empty, which disables the
      // ManageTags command.
      return SelectedExperiment != null && SelectedExperiment.Id != Guid.Empty;
    }

    public override void UnsubscribeEvents()
    {
      EventAggregator.GetEvent<PubSubEvent<IMeasurementQueryEvent>>().Unsubscribe(HandleHistoryQueryEvent);
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
      // A missing key, or a value that is not an Experiment, returns before any event is
      // subscribed or any query is started.
      if (!navigationContext.Parameters.ContainsKey("LoadedExperiment"))
      {
        return;
      }

      SelectedExperiment = navigationContext.Parameters["LoadedExperiment"] as Experiment;

      if (SelectedExperiment == null)
      {
        return;
      }
      SubscribeEvents();

      // Both flags are reset for each newly loaded experiment. While _isDataChanged stays false,
      // OnNavigatedFrom does not wait.
      _isAvaibleToExit = false;
      _isDataChanged = false;
      ExperimentId = SelectedExperiment.Id;
      ExperimentName = SelectedExperiment?.Name;
      HeaderViewModel.ExperimentName = SelectedExperiment?.Name;
      HeaderViewModel.Tags = SelectedExperiment?.Tags;
      // The query completes asynchronously, and its results arrive through
      // HandleHistoryQueryEvent.
      DataEngineClient.QueryMeasurement(SelectedExperiment?.Id.ToString());

      ViewModel.ChartViewModel.IsHistoryOrDiagnosticMode = true;
      HeaderViewModel.IsAutoNamingVisible = false;
      ViewModel.InstrumentError = string.Empty;
      // The Sign and Verify buttons are hidden when GlobalSettings.HasNoSecurity is true.
      HeaderViewModel.IsSignVisible = !GlobalSettings.HasNoSecurity;
      HeaderViewModel.IsVerifyVisible = !GlobalSettings.HasNoSecurity;
    }

    // Indicate that this view can be re-activated if its current view model is of the same type
    public override bool IsNavigationTarget(NavigationContext navigationContext)
    {
      return true;
    }

    public override void OnNavigatedFrom(NavigationContext navigationContext)
    {
      // This waits only while data has changed and exit is not yet allowed. Each pass pumps the
      // dispatcher at Background priority, so dialog callbacks and handlers that set
      // _isAvaibleToExit can run, then sleeps 20 ms.
      while (!_isAvaibleToExit && _isDataChanged)
      {
        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
        System.Threading.Thread.Sleep(20);
      }

      navigationContext.NavigationService.Region.Context = true;

      // Unsubscribing before CleanUp stops a late query result from refilling the list after it
      // has been cleared.
      UnsubscribeEvents();
      CleanUp();
    }

    public override void CleanUp()
    {
      base.CleanUp();
      // Resetting both to default lets the null checks in UpdateDataOnExperimentLoaded pick the
      // samples of the next experiment, and clearing MeasurementTOs makes the next query's
      // AddRange start from an empty list.
      FirstSampleSpectralData = default(T);
      LastSampleSpectralData = default(T);
      MeasurementTOs.Clear();
    }
  }
}
