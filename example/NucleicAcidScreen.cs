/*
 * Builds the dsDNA screen on the AppBase module. The view model fixes the two app type names and
 * registers two processor factories: one for live measuring and one for stored experiments. Both
 * processors turn MeasurementTO records into grid rows through the view model's ToRow, so a row
 * looks the same on either screen. The measure processor sends its blank and sample commands to
 * the measure engine under the processor's experiment id. The history processor builds its rows
 * from the measurements it already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Example
{
    /// <summary>
    /// The dsDNA screen of the nucleic acid app: one row a measurement.
    /// </summary>
    public class NucleicAcidViewModel : ViewModelBase<SpectralDataInfo>
    {
        public NucleicAcidViewModel(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient)
        {
            // "dsDNA" is also the name under which Program registers the text report template.
            ApplicationMajorType = "NucleicAcid";
            ApplicationType = "dsDNA";
        }

        /// <summary>
        /// A new experiment is named after the app type until it is ended.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Only a new experiment gets the app type as its name, while a screen opened from
            // history keeps its header name.
            base.OnNavigatedTo(navigationContext);
            if (!IsFromHistory)
            {
                HeaderViewModel.ExperimentName = ApplicationType;
            }
        }

        public override void UpdateExperimentWithHistoryData(List<MeasurementTO> measurementTos)
        {
            // Counts every measurement whose type is not "Blank": the older experiment Program
            // stores has no type on any of its three measurements, so all three count, the blank
            // included, giving "3 samples".
            HeaderViewModel.MeasurementInfo = $"{measurementTos.Count(m => m.MeasurementType != "Blank")} samples";
        }

        /// <summary>
        /// Always answers yes, so the host may always navigate away.
        /// </summary>
        public override void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
        {
            // The screen can always be left: leaving cleans it up.
            continuationCallback(true);
        }

        /// <summary>
        /// The processors of the nucleic acid app serve each of its app types: the factory keeps one
        /// a type.
        /// </summary>
        protected override void RegisterProcessor()
        {
            // Each factory builds a new processor when called and fetches the signature engine
            // from the service locator at that moment, so the locator must already be set.
            AppProcessorFactory.RegisterProcessor("NucleicAcidMeasureProcessor", () => new NucleicAcidMeasureProcessor(MeasureEngineClient, RegionManager, EventAggregator, DialogService, DataEngineClient, ServiceLocator.Current.GetInstance<ISignatureEngineClient>()));
            AppProcessorFactory.RegisterProcessor("NucleicAcidHistoryProcessor", () => new NucleicAcidHistoryProcessor(MeasureEngineClient, RegionManager, EventAggregator, DialogService, DataEngineClient, ServiceLocator.Current.GetInstance<ISignatureEngineClient>()));
        }

        protected override void ResetWhenExit()
        {
            // Clears both the single selection and the list, so a screen entered again starts with
            // no row selected.
            SelectedSpectralData = null;
            SelectedSpectralDataList.Clear();
        }

        internal static SpectralDataInfo ToRow(MeasurementTO measurement)
        {
            // A row counts as a sample unless its type is exactly "Blank", so a measurement with
            // no type shows as a sample.
            return new SpectralDataInfo { Id = measurement.Id, IsSample = measurement.MeasurementType != "Blank", SampleName = measurement.SampleName, MeasurementTime = measurement.DateTime };
        }
    }

    public class NucleicAcidMeasureProcessor : AppMeasureProcessorBase<SpectralDataInfo, NucleicAcidViewModel>
    {
        public NucleicAcidMeasureProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        public override bool SendBlankMeasureCommand()
        {
            // The blank is named by the localized blank string and the sample by the header's next
            // sample name.
            return MeasureEngineClient.MeasureBlank(ExperimentId, Strings.strBlank);
        }

        public override bool SendSampleMeasureCommand()
        {
            return MeasureEngineClient.MeasureSample(ExperimentId, HeaderViewModel.NextSampleName);
        }

        protected override List<SpectralDataInfo> GetSpectralDataList(MeasurementTO measurementTo)
        {
            // A null measurement gives no rows rather than a row of empty fields.
            return measurementTo == null ? new List<SpectralDataInfo>() : new List<SpectralDataInfo> { NucleicAcidViewModel.ToRow(measurementTo) };
        }
    }

    public class NucleicAcidHistoryProcessor : AppHistoryProcessorBase<SpectralDataInfo, NucleicAcidViewModel>
    {
        public NucleicAcidHistoryProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        protected override List<SpectralDataInfo> GetSpectralDataList()
        {
            // One row for each held measurement, in the order they are held.
            return MeasurementTOs.Select(NucleicAcidViewModel.ToRow).ToList();
        }
    }
}
