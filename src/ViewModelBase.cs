/*
 * Serves as the base view model for measurement and history pages, holding the shared header,
 * chart and selection state while handing each user action to an application processor. The
 * processor is created from this view model by AppProcessorFactory in OnNavigatedTo, bound with
 * SetupViewModel and then told of the navigation; the delegating methods read AppProcessor, so
 * they need OnNavigatedTo to have run first. Actions for live measuring or for history are
 * forwarded only when the processor implements IAppMeasureProcessor or IAppHistoryProcessor.
 * Otherwise those actions do nothing and their checks report false. Derived classes supply history
 * loading, the exit reset and navigation confirmation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.CommonUI.PlotView;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;

namespace Pegasus.Client.Modules.AppBase
{
    public abstract partial class ViewModelBase<T> : BindableBase, INavigationAware, IConfirmNavigationRequest where T : SpectralDataInfo
    {
        #region Fields

        private readonly object _lockObj;
        protected ILogger Logger;
        protected readonly IRegionManager RegionManager;
        protected readonly IEventAggregator EventAggregator;
        /// <summary>
        /// Null until OnNavigatedTo creates it, and replaced with a new processor on every
        /// navigation to this page.
        /// </summary>
        protected IAppProcessor AppProcessor;
        private string _applicationType;
        private bool _isPageAvailable;
        private bool _isFromHistory;
        private InstrumentMeasureStatus _instrumentMeasureStatus;
        private string _instrumentError;
        private string _serviceError;
        private T _selectedSpectralData;
        private ObservableCollection<T> _selectedSpectralDataList;
        private DelegateCommand<IList> _spectralDataSelectionHandleCommand;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the header and chart view models and wires their commands back to this instance,
        /// so experiment renames go to the processor and series clicks change the selected row.
        /// RegisterProcessor runs last here, but still before any derived constructor body, so an
        /// override cannot rely on fields that body sets.
        /// </summary>
        protected ViewModelBase(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient)
        {
            _lockObj = new object();
            _instrumentError = string.Empty;
            _serviceError = string.Empty;
            
            // Uses the runtime type, so each derived view model logs under its own type rather
            // than the base.
            Logger = CommonLogger.GetCurrent(GetType());
            MeasureEngineClient = measureEngineClient;
            DialogService = dialogService;
            DataEngineClient = dataEngineClient;
            EventAggregator = eventAggregator;
            RegionManager = regionManager;

            HeaderViewModel = new MeasureHeaderViewModel(EventAggregator, RegionManager);
            HeaderViewModel.UpdateExperimentNameCommand = new DelegateCommand<string>(UpdateExperimentName);

            ChartViewModel = new SpectralDataViewModel<T>();
            ChartViewModel.SeriesSelectedCommand = new DelegateCommand<OxyPlot.Series.Series>(OnSeriesSelected);

            RegisterProcessor();
        }

        #endregion

        #region Properties

        public IRegionNavigationJournal Journal { get; protected set; }
        protected IMeasureEngineClient MeasureEngineClient { get; set; }
        protected IDialogService DialogService { get; set; }
        protected IDataEngineClient DataEngineClient { get; set; }
        public virtual int WavelengthStart { get; protected set; }
        public virtual int WavelengthEnd { get; protected set; }
        public string ApplicationMajorType { get; set; }

        public string ApplicationType
        {
            get => _applicationType;
            // Also sets a global flag shared by every page. The two diagnostics types turn the
            // clean-and-sample notification off, and any other value turns it on, so the last view
            // model to set this decides it for all.
            set
            {
                _applicationType = value;

                if (_applicationType == "DiagnosticsCamera" || _applicationType == "DiagnosticsIntensityCheck")
                {
                    GlobalSettings.ShowCleanAndSampleNotification = false;
                }
                else
                {
                    GlobalSettings.ShowCleanAndSampleNotification = true;
                }
            }
        }
       

        public bool IsPageAvailable
        {
            get => _isPageAvailable;
            set => SetProperty(ref _isPageAvailable, value);
        }

        public bool IsFromHistory
        {
            get => _isFromHistory;
            set => SetProperty(ref _isFromHistory, value);
        }

        public MeasureHeaderViewModel HeaderViewModel { get; set; }

        /// <summary>
        /// Has no backing field because visibility lives on the chart view model, so the change
        /// notification is raised by hand.
        /// </summary>
        public bool ShowPlotView
        {
            get => ChartViewModel.IsVisible;
            set
            {
                ChartViewModel.IsVisible = value;
                RaisePropertyChanged(nameof(ShowPlotView));
            }
        }

        public SpectralDataViewModel<T> ChartViewModel { get; }

        public InstrumentMeasureStatus InstrumentMeasureStatus
        {
            get => _instrumentMeasureStatus;
            set
            {
                SetProperty(ref _instrumentMeasureStatus, value);

                // The header has a public setter and may be null; in that case the status is kept
                // only on this view model.
                if (HeaderViewModel == null) return;

                HeaderViewModel.InstrumentMeasureStatus = value;
            }
        }

        public ObservableCollection<T> SpectralDataList => ChartViewModel.SpectralDataList;

        public string InstrumentError
        {
            get => _instrumentError;
            set => SetProperty(ref _instrumentError, value);
        }

        public string ServiceError
        {
            get => _serviceError;
            set => SetProperty(ref _serviceError, value);

        }

        /// <summary>
        /// Evaluated on every read, so a permission change shows the next time the property is
        /// read.
        /// </summary>
        public bool AllowEditExperiment => GlobalSettings.SecurityService.IsAccessAllowed("EditExperimentName");

        public bool AllowEditSampleName => GlobalSettings.SecurityService.IsAccessAllowed("EditSample");

        public T SelectedSpectralData
        {
            get => _selectedSpectralData;
            set
            {
                if (_selectedSpectralData == value) return;
                SetProperty(ref _selectedSpectralData, value);
            }
        }

        public ObservableCollection<T> SelectedSpectralDataList
        {
            // Created on first read, and recreated after the setter assigns null, so the getter
            // never returns null.
            get => _selectedSpectralDataList ??= new ObservableCollection<T>();
            set => SetProperty(ref _selectedSpectralDataList, value);
        }

        public DelegateCommand DeleteSampleCommand { get; set; }
        /// <summary>
        /// Built once on first access and reused afterwards.
        /// </summary>
        public DelegateCommand<IList> SpectralDataSelectionHandleCommand => _spectralDataSelectionHandleCommand ??= new DelegateCommand<IList>(SpectralDataSelectionChanged);
        public DelegateCommand<string> UpdateSampleCommand { get; set; }

        #endregion
        #region Global Events and Actions

        public event Action OnSelectionChanged;

        #endregion


        #region Methods
        /// <summary>
        /// Pushes the current multi-selection into the chart as row ids and redraws the series.
        /// </summary>
        protected virtual void UpdatePlotViewsOnSelectionChanged()
        {
            if (SelectedSpectralDataList == null) return;

            // An empty selection clears the chart's row ids before redrawing, so no row stays
            // highlighted from an earlier selection.
            if (SelectedSpectralDataList.Count == 0)
            {
                ChartViewModel.SelectedSpectralRowIds.Clear();
                ChartViewModel.PopulateSeries();
                return;
            }

            // When blanks and samples are selected together, the blank rows are left out so the
            // sample spectra are shown. If only blanks or only samples are selected, every
            // selected row is used.
            if (SelectedSpectralDataList.Any(i => i.SampleName == Strings.strBlank) && SelectedSpectralDataList.Any(i => i.SampleName != Strings.strBlank))
            {
                // For example, selecting one blank and two samples passes only the two sample ids,
                // while selecting two blanks alone passes both blank ids.
                ChartViewModel.SelectedSpectralRowIds = SelectedSpectralDataList
                        .Where(i => i.SampleName != Strings.strBlank)
                        .Select(i => i.Id)
                        .ToList();
            }
            else
            {
                ChartViewModel.SelectedSpectralRowIds = SelectedSpectralDataList.Select(i => i.Id).ToList();
            }

            ChartViewModel.PopulateSeries();
        }

        public virtual void DeleteSample()
        {
            AppProcessor.DeleteSamples();
        }

        /// <summary>
        /// Both the processor's own check and the DeleteSample permission must pass.
        /// </summary>
        public virtual bool CanDeleteSample()
        {
            return AppProcessor.CanDeleteSample()
                   && GlobalSettings.SecurityService.IsAccessAllowed("DeleteSample");
        }

        public virtual void UpdateSampleName(string sampleName)
        {
            AppProcessor.UpdateSampleName(sampleName);
        }

        public virtual void GoBack()
        {
            AppProcessor.GoBack();
        }

        /// <summary>
        /// Does nothing when the processor does not implement the measuring contract.
        /// </summary>
        public virtual void MeasureBlank()
        {
            if (AppProcessor is IAppMeasureProcessor appMeasureProcessor)
                appMeasureProcessor.MeasureBlank();
        }

        /// <summary>
        /// Reports false for a processor without the measuring contract, which keeps the command
        /// disabled.
        /// </summary>
        public virtual bool CanMeasureBlankExecute()
        {
            return AppProcessor is IAppMeasureProcessor appMeasureProcessor
                   && appMeasureProcessor.CanMeasureBlankExecute();
        }

        public virtual void CleanUpBeforeNextMeasure()
        {
            // Clears only the single selected row; the multi-selection list and the chart's row
            // ids are left unchanged.
            SelectedSpectralData = default;
        }

        public virtual bool CanMeasureSampleExecute()
        {
            return AppProcessor is IAppMeasureProcessor appMeasureProcessor
                   && appMeasureProcessor.CanMeasureSampleExecute();
        }

        public virtual void MeasureSample()
        {
            if (AppProcessor is IAppMeasureProcessor appMeasureProcessor)
                appMeasureProcessor.MeasureSample();
        }

        public virtual bool CanExportData()
        {
            return AppProcessor.CanExportData();
        }

        public virtual void ExportData()
        {
            AppProcessor.ExportData();
        }

        public virtual bool CanPrintData()
        {
            return AppProcessor.CanPrintData();
        }

        public virtual void PrintData()
        {
            AppProcessor.PrintData();
        }

        public virtual void EndExperiment()
        {
            if (AppProcessor is IAppMeasureProcessor appMeasureProcessor)
                appMeasureProcessor.EndExperiment();
        }

        public virtual bool CanEndExperiment()
        {
            return AppProcessor is IAppMeasureProcessor appMeasureProcessor
                   && appMeasureProcessor.CanEndExperiment();
        }

        public virtual void UpdateExperimentName(string experimentName)
        {
            AppProcessor.UpdateExperimentName(experimentName);
        }
        public void OpenCuvetteSettings()
        {
            if (AppProcessor is IAppMeasureProcessor appMeasureProcessor)
                appMeasureProcessor.OpenCuvetteSettings();
        }

        public void OpenSetupDialog()
        {
            if (AppProcessor is IAppMeasureProcessor appMeasureProcessor)
                appMeasureProcessor.ShowSetupDialog();
        }

        public void LoadStandardDialog()
        {
            ((IAppMeasureProcessor)AppProcessor).ShowLoadDialog();
        }

        public bool CanManageTags()
        {
            return AppProcessor is IAppHistoryProcessor appHistoryProcessor
                  && appHistoryProcessor.CanManageTags();
        }

        public void ManageTags()
        {
            if (AppProcessor is IAppHistoryProcessor appHistoryProcessor)
                appHistoryProcessor.ManageTags();
        }

        /// <summary>
        /// Always enabled; Verify itself does nothing unless the processor implements the history
        /// contract, and the same holds for CanSign and Sign below.
        /// </summary>
        public bool CanVerify()
        {
            return true;
        }
        public void Verify()
        {
            if (AppProcessor is IAppHistoryProcessor appHistoryProcessor)
                appHistoryProcessor.Verify();
        }

        public bool CanSign()
        {
            return true;
        }
        public void Sign()
        {
            if (AppProcessor is IAppHistoryProcessor appHistoryProcessor)
                appHistoryProcessor.Sign();
        }

        /// <summary>
        /// Each series tag must hold the Guid id of a row in SpectralDataList. A tag of another
        /// type makes the cast throw, and an id with no matching row makes First throw.
        /// </summary>
        private void OnSeriesSelected(OxyPlot.Series.Series series)
        {
            SelectedSpectralData = SpectralDataList.First(x => x.Id == (Guid)series.Tag);
        }

        /// <summary>
        /// The view is updated before the popup, so the dialog opens after the page already shows
        /// the new measurement.
        /// </summary>
        public virtual void UpdateExperimentWithMeasurementData(MeasurementTO measurementTo, bool isAfterBlank)
        {
            UpdateUiViewAfterMeasure(measurementTo, isAfterBlank);
            DisplayPopupAfterMeasure(measurementTo, isAfterBlank);
        }

        public abstract void UpdateExperimentWithHistoryData(List<MeasurementTO> measurementTos);

        /// <summary>
        /// Empty in the base class, so only overrides change the view after a measurement.
        /// </summary>
        protected virtual void UpdateUiViewAfterMeasure(MeasurementTO measurementTo, bool isAfterBlank)
        {
        }

        protected virtual void DisplayPopupAfterMeasure(MeasurementTO measurementTo, bool isAfterBlank)
        {
            // The diagnostics types close the popup layer instead of prompting for the next
            // sample. Every other type shows the clean-and-sample dialog with the header's next
            // sample name.
            switch (ApplicationType)
            {
                case "DiagnosticsIntensityCheck":
                case "DiagnosticsCamera":
                    DialogService.ClosePopupLayer();
                    break;
                default:
                    DialogService.ShowCleanAndSampleDialogAsync(HeaderViewModel.NextSampleName);
                    break;
            }
        }

        /// <summary>
        /// Called at the end of OnNavigatedFrom, after the processor has handled the navigation.
        /// </summary>
        protected abstract void ResetWhenExit();

        public abstract void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);

        #endregion

        #region virtual functions

        /// <summary>
        /// Called from the base constructor and empty by default.
        /// </summary>
        protected virtual void RegisterProcessor()
        {
        }

        #endregion

        #region INavigationAware Members

        /// <summary>
        /// The history flag and header state are set before the processor is created, so the new
        /// processor sees the final mode when it is bound and notified.
        /// </summary>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            Journal = navigationContext.NavigationService.Journal;
            IsFromHistory = navigationContext.Parameters.ContainsKey("History");
            HeaderViewModel.IsHistoryMode = IsFromHistory;
            // The name is editable only in history mode with permission: coming from history with
            // EditExperimentName allowed gives false (editable), while a live measurement page is
            // always read-only.
            HeaderViewModel.IsExperimentNameReadonly = !AllowEditExperiment || !IsFromHistory;

            AppProcessor = AppProcessorFactory.CreateAppProcessor(this);
            AppProcessor.SetupViewModel(this);
            AppProcessor.OnNavigatedTo(navigationContext);
        }

        /// <summary>
        /// Returning true lets navigation reuse this instance; OnNavigatedTo then builds a fresh
        /// processor for it.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // The processor handles the navigation before ResetWhenExit runs, so it still sees the
            // page's current state.
            AppProcessor.OnNavigatedFrom(navigationContext);

            ResetWhenExit();
        }

        #endregion
    }
}
