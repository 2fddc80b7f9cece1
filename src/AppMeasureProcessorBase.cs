/*
 * Runs the measurement lifecycle of an application page: instrument initialization, blank and
 * sample measurements, ending the experiment, printing and exporting. SetupViewModel binds the
 * header buttons to view-model commands. The can-execute checks here read InstrumentMeasureStatus,
 * IsPageAvailable, ShowPlotView and IsSetupCompleted. Starting a blank or sample sets a "doing"
 * status, locks the page, sends the command and shows a progress dialog. Progress events from the
 * event aggregator then finish the work through UpdateExperimentWithMeasurementData and unlock the
 * page. OnNavigatedTo subscribes the handlers and starts initialization; OnNavigatedFrom saves
 * setup, unsubscribes and resets the shared flags, so SubscribeEvents and UnsubscribeEvents must
 * stay matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.CommonUI.PlotView;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Commands;
using Pegasus.Client.Core.Infrastructure.Events;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.Utilities;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using SecurityInterfaces;
using ConnectionState = Pegasus.Common.Contracts.MeasureEngine.ConnectionState;
using Extensions = Pegasus.Client.Core.Infrastructure.Extensions;
using InstrumentMeasureStatus = Pegasus.Client.Core.Infrastructure.InstrumentMeasureStatus;

namespace Pegasus.Client.Modules.AppBase
{
    /// <summary>
    /// Abstract base for measuring applications. Subclasses must supply SendSampleMeasureCommand
    /// and GetSpectralDataList. They may override SendBlankMeasureCommand, whose default reports
    /// success without sending anything.
    /// </summary>
    public abstract class AppMeasureProcessorBase<T, T1> : AppProcessorBase<T, T1>, IAppMeasureProcessor
        where T : SpectralDataInfo
        where T1 : ViewModelBase<T>
    {
        /// <summary>
        /// Set after each completed blank or sample measurement. Because it auto-resets, each Set
        /// releases one waiting thread and the event then returns to unsignalled.
        /// </summary>
        protected AutoResetEvent AnalysisAlertEvent = new AutoResetEvent(false);
        /// <summary>
        /// True after the first successful blank or after NotExecuteBlank. It decides the status
        /// restored on retry and whether ClearPlotView empties the chart.
        /// </summary>
        private bool _hasBlanked;
        /// <summary>
        /// Set by every completed measurement. While it is false, regaining the connection restarts
        /// instrument initialization.
        /// </summary>
        private bool _hasMeasured;
        /// <summary>
        /// Starts true and feeds both can-execute checks, so a subclass can block blank and sample
        /// by setting IsSetupCompleted to false.
        /// </summary>
        private bool _isSetupCompleted = true;
        /// <summary>
        /// When true, UpdateHeaderStateAfterMeasure returns at once, so sample naming and indexing
        /// stay untouched until CleanUp.
        /// </summary>
        private bool _notExecuteBlank;
        /// <summary>
        /// Upper limit of measurement attempts per page visit, enforced by VerifyMeasurementsCount.
        /// </summary>
        private const int MaxMeasurementCount = 1000;
        /// <summary>
        /// Counts blank and sample attempts, including ones whose send later fails. OnNavigatedTo
        /// resets it to zero.
        /// </summary>
        private int _curMeasurementCount = 0;
        /// <summary>
        /// Used only with Monitor.TryEnter in the init handler. A completed init event that finds
        /// the lock held returns without unlocking the page.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// The setter re-raises CanExecuteChanged because both measure commands depend on this
        /// value. CleanUp writes the field directly and skips that refresh.
        /// </summary>
        protected bool IsSetupCompleted
        {
            get { return _isSetupCompleted; }
            set
            {
                _isSetupCompleted = value;
                UpdateHeaderButtonState();
            }
        }

        /// <summary>
        /// Replaced on every completed sample before ProcessAnalysisResult runs. This class never
        /// clears it.
        /// </summary>
        public Dictionary<string, object> QuantResults { get; private set; }
        public Dictionary<string, string> ProgressResults { get; private set; }
        public Dictionary<string, string> ProgressInputs { get; private set; }
        /// <summary>
        /// First spectral row of the latest measurement. It is left unchanged when a measurement
        /// yields no rows and set to null by CleanUp.
        /// </summary>
        public T CurrentSpectralData;

        /// <summary>
        /// Raised last in UpdateExperimentWithMeasurementData with the measurement, which may be
        /// null, and a flag that is true for a blank.
        /// </summary>
        public event Action<MeasurementTO, bool> OnUpdateExperimentWithMeasurementData;

        /// <summary>
        /// When this returns false, MeasureSample returns before locking the page, clearing the
        /// header messages or showing the measuring dialog.
        /// </summary>
        public abstract bool SendSampleMeasureCommand();

        /// <summary>
        /// Called even when the progress event carried no measurement, so it can receive null. It
        /// must return a list, because the caller calls Any on it; an empty list means no rows are
        /// added.
        /// </summary>
        protected abstract List<T> GetSpectralDataList(MeasurementTO measurementTo);

        protected AppMeasureProcessorBase(IMeasureEngineClient measureEngineClient,
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator,dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        /// <summary>
        /// The guard makes setup run once per processor, and later calls with another view model
        /// are ignored. It hooks the view model to the measurement event and binds each header
        /// button to a view-model method, with can-execute delegates for blank, measure and end.
        /// </summary>
        public override void SetupViewModel<T0>(ViewModelBase<T0> viewModel)
        {
            if (ViewModel != null) return;

            base.SetupViewModel(viewModel);
            
            OnUpdateExperimentWithMeasurementData += viewModel.UpdateExperimentWithMeasurementData;

            HeaderViewModel.LoadCommand = new DelegateCommand(viewModel.LoadStandardDialog);
            HeaderViewModel.SetupCommand = new DelegateCommand(viewModel.OpenSetupDialog);
            HeaderViewModel.BlankCommand = new DelegateCommand(viewModel.MeasureBlank, viewModel.CanMeasureBlankExecute);
            HeaderViewModel.MeasureCommand = new DelegateCommand(viewModel.MeasureSample, viewModel.CanMeasureSampleExecute);
            HeaderViewModel.EndCommand = new DelegateCommand(viewModel.EndExperiment, viewModel.CanEndExperiment);
            HeaderViewModel.OpenCuvetteSettingsCommand = new DelegateCommand(viewModel.OpenCuvetteSettings);
        }

        /// <summary>
        /// A blank is allowed when the instrument is Ready, already blanked, after a sample, or in
        /// Exception. It is refused while Initializing, during any "doing" state, on
        /// ConnectionError or PowerOn. The page must also be available, the plot shown and setup
        /// complete.
        /// </summary>
        public virtual bool CanMeasureBlankExecute()
        {
            var IsInstrumentMeasureStatusCanMeasureBlank = ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.Ready ||
                                                           ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.PreMeasureBlanked ||
                                                           ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.PostMeasureBlanked ||
                                                           ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.PostMeasureSampled ||
                                                           ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.Exception;
            
            // Runs on every evaluation, which includes each RaiseCanExecuteChanged from
            // UpdateHeaderButtonState.
            Logger.LogDebug($"InstrumentMeasureStatus: {ViewModel.InstrumentMeasureStatus}, IsPageAvailable: {ViewModel.IsPageAvailable}, ShowPlotView: {ViewModel.ShowPlotView}");
            return IsInstrumentMeasureStatusCanMeasureBlank
                   && ViewModel.IsPageAvailable
                   && ViewModel.ShowPlotView
                   && IsSetupCompleted;
        }

        /// <summary>
        /// Lets an application skip blanking. Setting PreMeasureBlanked makes
        /// CanMeasureSampleExecute pass at once, and _notExecuteBlank stops later header naming
        /// updates.
        /// </summary>
        protected virtual void NotExecuteBlank()
        {
            _notExecuteBlank = true;
            _hasBlanked = true;
            ViewModel.IsPageAvailable = true;
            ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.PreMeasureBlanked;
        }

        public virtual void MeasureBlank()
        {
            // Checked before anything else, so an attempt over the limit leaves the status
            // unchanged.
            if (!VerifyMeasurementsCount())
            {
                return;
            }
            // Status and IsPageAvailable change before sending, so a second trigger, such as the
            // arm handler, is refused by CanMeasureBlankExecute.
            ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.DoingPreMeansureBlank;
            HeaderViewModel.ToggleCloseWarning();
            ViewModel.IsPageAvailable = false;
            HeaderViewModel.MeasurementInfo = String.Empty;
            HeaderViewModel.MeasurementError = "";
            // The heater status dialog appears only when measuring in the cuvette with HeatTo37
            // set.
            if (HeaderViewModel.Location == "Cuvette" && ConfigurationData.HeatTo37)
            {
                DialogService.ShowHeaterStatusDialog();
            }
            // A false result returns here, before cleanup, the blanking dialog and the audit
            // entry, and leaves the status and page lock set above.
            if (!SendBlankMeasureCommand()) return;
            ViewModel.CleanUpBeforeNextMeasure();

            DialogService.ShowBlankingDialogAsync();
            var logMessage = "Blank measurement started.";
            List<string> categories = new List<string> { logMessage, String.Empty, "Blank" };
            var logDescription = "Blank measurement started.";
            // Each start writes its own audit entry under a new Guid.
            GlobalSettings.SecurityService.AddAuditEvent(AuditEventId.MeasurementStart, AuditEventCategory.InstrumentOperations, AuditEventSeverity.High, categories, logDescription, Guid.NewGuid(), "Blank");
        }

        /// <summary>
        /// The default sends nothing and returns true, so MeasureBlank in the base class goes
        /// straight on to the dialog and the audit entry.
        /// </summary>
        public virtual bool SendBlankMeasureCommand()
        {
            return true;
        }

        /// <summary>
        /// Ready is not in this list, so after initialization a sample waits for a blank or
        /// NotExecuteBlank. A failed blank leaves PostMeasureBlanked, which also blocks samples.
        /// </summary>
        public virtual bool CanMeasureSampleExecute()
        {
            var IsInstrumentMeasureStatusCanMeasureSample = ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.PreMeasureBlanked ||
                                                            ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.PostMeasureSampled ||
                                                            ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.Exception;
            Logger.LogDebug($"InstrumentMeasureStatus: {ViewModel.InstrumentMeasureStatus}, IsPageAvailable: {ViewModel.IsPageAvailable}, ShowPlotView: {ViewModel.ShowPlotView}");
            return IsInstrumentMeasureStatusCanMeasureSample
                   && ViewModel.IsPageAvailable 
                   && ViewModel.ShowPlotView
                   && IsSetupCompleted;

        }

        public virtual void MeasureSample()
        {
            if (!VerifyMeasurementsCount())
            {
                return;
            }

            // The status change is pushed to the header at once, so all buttons re-evaluate
            // against DoingSample before the command is sent.
            ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.DoingSample;
            UpdateHeaderButtonState();
            // Outside overlay mode, the chart selection is cleared and its series rebuilt before
            // new data arrives. Overlay mode skips this step.
            if (!ViewModel.ChartViewModel.IsOverlayMode)
            {
                ViewModel.ChartViewModel.SelectedSpectralRowIds.Clear();
                ViewModel.ChartViewModel.PopulateSeries();
            }

            Logger.LogInformation("Send sample measure command sample name: " + HeaderViewModel.NextSampleName);
            // Unlike MeasureBlank, the page is locked only after the send succeeds.
            if (!SendSampleMeasureCommand()) return;
            ViewModel.IsPageAvailable = false;
            HeaderViewModel.MeasurementInfo = String.Empty;
            HeaderViewModel.MeasurementError = "";

            ViewModel.CleanUpBeforeNextMeasure();

            DialogService.ShowMeasuringDialogAsync();
            // The audit entry records the header's pending sample name, which is known before the
            // measurement completes.
            var logMessage = $"Measurement sample \"{HeaderViewModel.NextSampleName}\" was started.";
            List<string> categories = new List<string> { logMessage, String.Empty, HeaderViewModel.NextSampleName };
            var logDescription = $"Measurement sample \"{HeaderViewModel.NextSampleName}\" was started.";
            GlobalSettings.SecurityService.AddAuditEvent(AuditEventId.MeasurementStart, AuditEventCategory.InstrumentOperations,
                AuditEventSeverity.High, categories, logDescription, Guid.NewGuid(), "Measurement");

        }

        
        /// <summary>
        /// Empty hook, called last in OnNavigatedTo.
        /// </summary>
        public virtual void ShowSetupDialog()
        {
            // Show setup dialog for application
        }

        public virtual void OpenCuvetteSettings()
        {
            // The callback runs when the dialog reports back. It derives the header location from
            // UseCuvette. Auto blank and auto measure are offered only on the pedestal and only
            // when the matching button is visible. Example: UseCuvette true gives "Cuvette" and
            // hides both auto options.
            DialogService.ShowCuvetteSettingsDialog((rel) =>
            {
                HeaderViewModel.Location = ConfigurationData.UseCuvette ? "Cuvette" : "Pedestal";
                HeaderViewModel.IsUsePedestal = !ConfigurationData.UseCuvette;
                HeaderViewModel.IsAutoBlankVisible = !ConfigurationData.UseCuvette && HeaderViewModel.IsBlankVisible;
                HeaderViewModel.IsAutoMeasureVisible = !ConfigurationData.UseCuvette && HeaderViewModel.MeasureVisibility;
            });
        }

        public override void GoBack()
        {
            // With a sample present, back navigation becomes EndExperiment and the journal is not
            // used.
            if (!HasSample())
            {
                // Blank measurements were made, even not saved, should delete them;
                if (MeasurementTOs.Count > 0)
                {
                    // The handler is subscribed before the deletion request so the completion
                    // event is not missed, and the handler unsubscribes itself.
                    EventAggregator.GetEvent<PubSubEvent<IBlankDeleteEvent>>().Subscribe(HandleBlankDeleteEvent);
                    DataEngineClient.DeleteBlank(this.ExperimentId);
                }
            }
            else
            {
                EndExperiment();
                return;
            }
            ViewModel.Journal.GoBack();
        }

        /// <summary>
        /// The audit entry is written only when IsDone is true, but the handler always
        /// unsubscribes, so it handles a single reply.
        /// </summary>
        private void HandleBlankDeleteEvent(IBlankDeleteEvent blankDeleteEvent)
        {
            if (blankDeleteEvent.IsDone)
            {
                var logMessage = "Blank measurement was deleted.";
                List<string> categories = new List<string> { logMessage, String.Empty, "Blank" };
                var logDescription = "Blank measurement was deleted.";
                GlobalSettings.SecurityService.AddAuditEvent(AuditEventId.Object_Deleted, AuditEventCategory.InstrumentOperations, AuditEventSeverity.High, categories, logDescription, Guid.NewGuid(), "Blank");
            }
            EventAggregator.GetEvent<PubSubEvent<IBlankDeleteEvent>>().Unsubscribe(HandleBlankDeleteEvent);
        }

        public virtual void EndExperiment()
        {
	        // DoingExperimentEnd is held while the end, export and cleaning dialogs are open.
	        // Confirming sets PowerOn and returns to the dashboard; cancelling sets
	        // PostMeasureSampled.
	        ViewModel.InstrumentMeasureStatus= InstrumentMeasureStatus.DoingExperimentEnd;

	        if (ShowEndExperimentDialogAndReturn())
	        {
		        ViewModel.InstrumentMeasureStatus= InstrumentMeasureStatus.PowerOn;
		        RegionManager.RequestNavigate("ContentRegion",
			        GlobalSettings.DashboardName, (nr) =>
			        {
			        });
	        }
	        else
	        {
		        ViewModel.InstrumentMeasureStatus= InstrumentMeasureStatus.PostMeasureSampled;
	        }
        }

        /// <summary>
        /// An empty result from the end dialog means cancel. Any other text becomes ExperimentName
        /// and is passed to the print/export dialog as NewExperimentName. The two diagnostics
        /// screens skip the clean-sample-area prompt.
        /// </summary>
        private bool ShowEndExperimentDialogAndReturn()
        {
	        var dialogParameters = CreateParametersForEndExperiment();
	        var endResult = DialogService.ShowEndExperimentDialog(dialogParameters);
	        if (endResult == "") return false;

            ExperimentName = endResult;
	        dialogParameters.Add("NewExperimentName", endResult);
	        
            DialogService.ShowPrintAndExportDialog(dialogParameters);
            if (ViewModel.ApplicationType != "DiagnosticsIntensityCheck" && ViewModel.ApplicationType != "DiagnosticsCamera")
               DialogService.ShowCleanSampleAreaDialog();
            return true;
        }

        /// <summary>
        /// First and Last throw when no row is a sample. GoBack checks HasSample before calling
        /// EndExperiment. Sorting by time gives the earliest and latest sample: with a blank at
        /// 9:55 and samples at 10:00 and 10:05, the results are 10:00 and 10:05.
        /// </summary>
        public virtual DialogParameters CreateParametersForEndExperiment()
        {
            var sampleCount = ViewModel.SpectralDataList.Where(m => m.IsSample).ToList().Count;
            var firstMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).First(m => m.IsSample).MeasurementTime;
            var lastMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).Last(m => m.IsSample).MeasurementTime;
            // Blanks are dropped. For the intensity and camera screens only the last remaining
            // measurement is kept, so three measurements become one.
            var newMeasurementTOs = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (ConcreteViewModel.ApplicationMajorType == "Diagnostics")
            {
                if ((ConcreteViewModel.ApplicationType == "DiagnosticsIntensityCheck" ||
                    ConcreteViewModel.ApplicationType == "DiagnosticsCamera") &&
                    newMeasurementTOs.Count > 0)
                {
                    // Intensity screen and camera screen should be saved only the last one measurement
                    newMeasurementTOs = new List<MeasurementTO> { newMeasurementTOs.Last() };
                }
            }

            // The end-experiment dialog reads these keys by name, so renaming a key here breaks
            // the lookup.
            var dialogParameters = new DialogParameters();
            dialogParameters.Add("ExperimentId", ExperimentId);
            dialogParameters.Add("FirstMeasurementTime", firstMeasurementTime);
            dialogParameters.Add("LastMeasurementTime", lastMeasurementTime);
            dialogParameters.Add("MeasurementCount", sampleCount);
            dialogParameters.Add("ApplicationType", ViewModel.ApplicationType);
            dialogParameters.Add("MeasurementTOs", newMeasurementTOs);
            dialogParameters.Add("ExperimentName", ViewModel.HeaderViewModel.ExperimentName);

		    return dialogParameters;
        }
        
        /// <summary>
        /// End needs at least one sample row and an available page, which keeps it disabled while a
        /// measurement is running.
        /// </summary>
        public virtual bool CanEndExperiment()
        {
            return HasSample() && ViewModel.IsPageAvailable;
        }

        /// <summary>
        /// A null list counts as no sample rather than throwing.
        /// </summary>
        private bool HasSample()
        {
            return ViewModel.SpectralDataList?.Any(i => i.IsSample) ?? false;
        }

        /// <summary>
        /// Called from OnNavigatedTo on each visit and paired with UnsubscribeEvents. The header
        /// commands are also registered into the global composite commands so blank and sample can
        /// be triggered from outside the page.
        /// </summary>
        public override void SubscribeEvents()
        {
            EventAggregator.GetEvent<PubSubEvent<IInstrumentInitProgressEvent>>().Subscribe(HandleInstrumentInitProgressEvent);
            EventAggregator.GetEvent<PubSubEvent<IBlankMeasurementProgressEvent>>().Subscribe(HandleBlankMeasurementProgressEvent);
            EventAggregator.GetEvent<PubSubEvent<ISampleMeasurementProgressEvent>>().Subscribe(HandleSampleMeasurementProgressEvent);
            EventAggregator.GetEvent<PubSubEvent<IInstrumentArmStatusChangedEvent>>().Subscribe(HandleInstrumentArmStatusChangedEvent);
            EventAggregator.GetEvent<PubSubEvent<IConnectionStateChanged>>().Subscribe(HandleConnectionStateChanged);
            EventAggregator.GetEvent<PubSubEvent<NanoDropQC.Common.Contracts.InstrumentEngine.IWorkflowUserInteractionEvent>>().Subscribe(HandleWorkflowUserInteractionEvent);
            EventAggregator.GetEvent<PopupLayerCloseEvent>().Subscribe(HandlePopupLayerClose);
            CompositeCommands.DoBlankCommand.RegisterCommand(HeaderViewModel.BlankCommand);
            CompositeCommands.DoSampleCommand.RegisterCommand(HeaderViewModel.MeasureCommand);
        }

        /// <summary>
        /// Export happens in two steps. The experiment is renamed to the header name plus the first
        /// sample time in general ("g") format and saved. The completion handler then opens the
        /// export dialog. Like the other statistics here, this throws without a sample row.
        /// </summary>
        public override void ExportData()
        {
            var sampleCount = ViewModel.SpectralDataList.Where(m => m.IsSample).ToList().Count;
            var firstMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).First(m => m.IsSample).MeasurementTime;
            var lastMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).Last(m => m.IsSample).MeasurementTime;

            var experimentDetail = new Experiment()
            {
                Id = ExperimentId,
                Name = $"{HeaderViewModel.ExperimentName} {firstMeasurementTime:g}",
                FirstMeasurementTime = firstMeasurementTime,
                LastMeasurementTime = lastMeasurementTime,
                MeasurementCount = sampleCount
            };
            // The handler is subscribed before the update call so its completion event is not
            // missed.
            EventAggregator.GetEvent<PubSubEvent<IExperimentNameTagsUpdateEvent>>().Subscribe(HandleExperimentNameTagsUpdateEvent);
            DataEngineClient.UpdateExperimentNameAndTags(experimentDetail); // For export only, the experiment name has to be changed and save back to DB at the same time
        }

        private void HandleExperimentNameTagsUpdateEvent(IExperimentNameTagsUpdateEvent experimentNameTagsUpdateEvent)
        {
            // It unsubscribes first so only one update reply opens the dialog.
            EventAggregator.GetEvent<PubSubEvent<IExperimentNameTagsUpdateEvent>>().Unsubscribe(HandleExperimentNameTagsUpdateEvent);

            // The statistics are recomputed from the current list, not carried over from
            // ExportData, so rows added in between are included.
            var sampleCount = ViewModel.SpectralDataList.Where(m => m.IsSample).ToList().Count;
            var firstMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).First(m => m.IsSample).MeasurementTime;
            var lastMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).Last(m => m.IsSample).MeasurementTime;

            var dialogParameters = new DialogParameters();
            dialogParameters.Add("ExperimentDetails",
                new List<ExperimentDetails>()
                {
                    new ExperimentDetails
                    {
                        ApplicationMajorType = ViewModel.ApplicationMajorType,
                        ApplicationType = ViewModel.ApplicationType,
                        ExperimentId = ExperimentId,
                        ExperimentName = $"{HeaderViewModel.ExperimentName} {firstMeasurementTime:g}",
                        FirstMeasurementTime = firstMeasurementTime,
                        LastMeasurementTime = lastMeasurementTime,
                        MeasurementCount = sampleCount
                    }
                });
            // The dialog is marshalled to the UI thread through RunOnUI because this runs from an
            // aggregator event.
            Extensions.RunOnUI(() => DialogService.ShowDialog("ExportDataDialog", dialogParameters, null));
        }

        /// <summary>
        /// Builds the report name from the first sample time, then chooses which measurements to
        /// print. Diagnostics keeps the last non-blank for the intensity and camera screens,
        /// renames all for DiagnosticsPV, and leaves other types unrenamed. Other applications keep
        /// and rename all non-blanks.
        /// </summary>
        public override void PrintData()
        {
            var firstMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).First(m => m.IsSample).MeasurementTime;
            var experimentName = $"{HeaderViewModel.ExperimentName} {firstMeasurementTime:g}";

            List<MeasurementTO> newMeasurementTOs;

            // Intensity check and camera screen should only print one measurement
            if (ConcreteViewModel.ApplicationMajorType == "Diagnostics")
            {
                newMeasurementTOs = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
                if ((ConcreteViewModel.ApplicationType == "DiagnosticsIntensityCheck" ||
                    ConcreteViewModel.ApplicationType == "DiagnosticsCamera") &&
                    newMeasurementTOs.Count > 0)
                {
                    MeasurementTO item = newMeasurementTOs.Last();
                    item.ExperimentName = experimentName;
                    newMeasurementTOs = new List<MeasurementTO> { item };
                }
                else if (ConcreteViewModel.ApplicationType == "DiagnosticsPV")
                {
                    foreach (var measurementTo in newMeasurementTOs)
                    {
                        measurementTo.ExperimentName = experimentName;
                    }
                }
            }
            else
            {
                // filter out blank measurement in case sample is the last one measured in experiment
                newMeasurementTOs = MeasurementTOs.Where(i => i.MeasurementType != "Blank")
                    .Select(i =>
                    {
                        i.ExperimentName = experimentName;
                        return i;
                    }).ToList();
            }

            // With no non-blank measurements, nothing is printed.
            if (newMeasurementTOs.Count <= 0) return;

            try
            {
                // The report template is resolved from the service locator using the first
                // measurement's AppTypeSearchable as the key. Any lookup or report error is only
                // logged by message.
                var appType = newMeasurementTOs.First().AppTypeSearchable;
                ServiceLocator.Current.GetInstance<IReportTemplate>(appType).ViewReportTemplate(newMeasurementTOs);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }
        /// <summary>
        /// Only a "retry" close restores a measurable status: PreMeasureBlanked if a blank was
        /// done, otherwise Ready. It then recomputes plot visibility and buttons; other results are
        /// ignored.
        /// </summary>
        private void HandlePopupLayerClose(string result)
        {
	        if (result == "retry")
	        {
		        ViewModel.InstrumentMeasureStatus = _hasBlanked ?  InstrumentMeasureStatus.PreMeasureBlanked : InstrumentMeasureStatus.Ready;
                UpdatePlotState();
		        UpdateHeaderButtonState();
	        }
        }

        protected virtual void HandleInstrumentInitProgressEvent(IInstrumentInitProgressEvent progressEvent)
        {
            // Init progress without an "experimentid" input belongs to no experiment of this page
            // and is ignored.
            if (!progressEvent.Progress.InputArgs.ContainsKey("experimentid"))
                return;

            var stateInfo = progressEvent.Progress.State;
            switch (stateInfo)
            {
                case WorkflowState.Completed:
                    ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.Ready;
                    // new Guid throws FormatException if the input text is not a valid Guid.
                    ExperimentId = new Guid(progressEvent.Progress.InputArgs["experimentid"]);
                    HeaderViewModel.AutoBlankIsEnabled = true;
                    // The header is reset to blank naming with no index.
                    // UpdateHeaderStateAfterMeasure switches it to sample naming after the first
                    // blank.
                    HeaderViewModel.NameBase = Strings.strBlank;
                    HeaderViewModel.SampleIndex = null;

                    // If another thread holds the lock, this event returns here, leaving the page
                    // locked and skipping the button refresh below. Monitor is reentrant, so the
                    // same thread is not blocked.
                    if (Monitor.TryEnter(_syncLock))
                    {
                        DisplayMessageAfterInit();
                        Monitor.Exit(_syncLock);
                    }
                    else
                    {
                        return;
                    }

                    ViewModel.IsPageAvailable = true;
                    HeaderViewModel.SetHeaderStateForApp(ViewModel.ApplicationType);
                    break;
                // A failed or cancelled init returns to PowerOn, shows the interpreted error and
                // closes the self-check popup.
                case WorkflowState.Failed:
                case WorkflowState.Cancelled:
                    ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.PowerOn;
                    HeaderViewModel.MeasurementError = InterpretError(Strings.InstrumentInitializationFailed, progressEvent.Progress.ReasonForFailure);
                    DialogService.ClosePopupLayer();
                    break;
            }
            // Reached for every state except a Completed event that lost the lock, so intermediate
            // progress also refreshes the buttons.
            UpdateHeaderButtonState();
        }

        /// <summary>
        /// The intensity and camera screens prompt for a sample. Every other application prompts
        /// for a blank and starts MeasureBlank when the dialog calls back.
        /// </summary>
        protected virtual void DisplayMessageAfterInit()
        {
            switch (ViewModel.ApplicationType)
            {
                case "DiagnosticsCamera":
                case "DiagnosticsIntensityCheck":
                    DialogService.ShowCleanAndSampleDialogAsync(HeaderViewModel.NextSampleName);
                    break;
                default:
                    DialogService.ShowCleanAndBlankDialogAsync((rel) =>
                    {
                        MeasureBlank();
                    });
                    break;
            }
        }

        protected virtual void HandleBlankMeasurementProgressEvent(IBlankMeasurementProgressEvent progressEvent)
        {
            var stateInfo = progressEvent.Progress.State;
            switch (stateInfo)
            {
                case WorkflowState.Completed:
                    Logger.LogDebug($"Blank measure {progressEvent.Measurement.Id} is completed");
                    var logMessage = "Measurement data Blank";
                    List<string> categories = new List<string> { logMessage, String.Empty, "Blank" };
                    var logDescription = "Blank measurement completed.";
                    GlobalSettings.SecurityService.AddAuditEvent(AuditEventId.BlankMeasurementDone, AuditEventCategory.InstrumentOperations, AuditEventSeverity.High, categories, logDescription, Guid.NewGuid(), "Blank");
                    // Goes through UpdateExperimentWithMeasurementData with isAfterBlank true,
                    // which sets PreMeasureBlanked and so enables samples.
                    UpdateExperimentWithMeasurementData(true, progressEvent.Measurement);
                    AnalysisAlertEvent.Set();
                    break;
                case WorkflowState.Failed:
                case WorkflowState.Cancelled:
                    // PostMeasureBlanked allows another blank but not a sample, so the user must
                    // blank again.
                    ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.PostMeasureBlanked;
                    var reasonForFailure = progressEvent.Progress.ReasonForFailure;
                    HeaderViewModel.MeasurementError = InterpretError(Strings.BlankMeasureFailed, reasonForFailure);
                    Logger.LogError(HeaderViewModel.MeasurementError);
                    DialogService.ClosePopupLayer();
                    break;
            }
            // The page unlocks for Completed and every WorkflowState ordered after it; earlier
            // progress states keep it locked.
            if (stateInfo >= WorkflowState.Completed)
            {
                ViewModel.IsPageAvailable = true;
                UpdateHeaderButtonState();
            }
        }

        protected virtual void HandleSampleMeasurementProgressEvent(ISampleMeasurementProgressEvent progressEvent)
        {
            try
            {
                var stateInfo = progressEvent.Progress.State;
                switch (stateInfo)
                {
                    case WorkflowState.Completed:
                        // These must be stored before UpdateExperimentWithMeasurementData, because
                        // its ProcessAnalysisResult call runs before the rows are added.
                        QuantResults = progressEvent.QuantResults;
                        ProgressResults = progressEvent.Progress.Results;
                        ProgressInputs = progressEvent.Progress.InputArgs;

                        UpdateExperimentWithMeasurementData(false, progressEvent.Measurement);

                        // Relies on UpdateExperimentWithMeasurementData having set
                        // CurrentSpectralData. If the measurement returned no rows, the previous
                        // sample's name is used, or none when there is no previous row.
                        Logger.LogInformation("Sample measure completed sample name: " + CurrentSpectralData?.SampleName);
                        var logMessage = this.CurrentSpectralData?.SampleName + ".";
                        List<string> categories = new List<string> { logMessage, String.Empty, CurrentSpectralData?.SampleName };
                        var logDescription = "Measurement sample \"" + CurrentSpectralData?.SampleName + "\" was completed.";
                        GlobalSettings.SecurityService.AddAuditEvent(AuditEventId.MeasurementDone, AuditEventCategory.InstrumentOperations, AuditEventSeverity.High, categories, logDescription, Guid.NewGuid(), "Measurement");
                        AnalysisAlertEvent.Set();
                        break;
                    case WorkflowState.Failed:
                    case WorkflowState.Cancelled:
                        ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.Exception;
                        DialogService.ClosePopupLayer();
                        // Any failure reason that contains this code is reduced to exactly that
                        // code for the error lookup; other reasons are looked up in full.
                        if (progressEvent.Progress.ReasonForFailure.Contains("1047"))
                        {
                            HeaderViewModel.MeasurementError = InterpretError(Strings.strMeasurementFailed, "1047");
                        }
                        else
                        {
                            HeaderViewModel.MeasurementError = InterpretError(Strings.strMeasurementFailed, progressEvent.Progress.ReasonForFailure);
                        }
                        // Only a reason equal to this code also raises a modal message box, shown
                        // on the UI thread.
                        if (progressEvent.Progress.ReasonForFailure.Equals("10006"))
                        {
                            Extensions.RunOnUI(() => { MessageBoxWPF.Show(HeaderViewModel.MeasurementError); });
                        }
                        break;
                }
                // Any exception thrown above goes to the catch, which logs only the message and
                // skips this unlock.
                if (stateInfo >= WorkflowState.Completed)
                {
                    ViewModel.IsPageAvailable = true;
                    UpdateHeaderButtonState();
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// The measurement is added to MeasurementTOs when it is not null. Its rows are then
        /// appended on the UI thread and the first becomes CurrentSpectralData. With no rows,
        /// CurrentSpectralData keeps its previous value.
        /// </summary>
        protected virtual void UpdateDataAfterMeasure()
        {
            if (CurrentMeasurementTo != null)
            {
                MeasurementTOs.Add(CurrentMeasurementTo);
            }

            var measuredSpectralDataList = GetSpectralDataList(CurrentMeasurementTo);
            if (!measuredSpectralDataList.Any()) return;

            CurrentSpectralData = measuredSpectralDataList.First();
            Extensions.RunOnUI(() => { ViewModel.SpectralDataList.AddRange(measuredSpectralDataList); });
        }

		/// <summary>
		/// Example: after the first blank, NameBase "Blank" becomes the sample name and a null
		/// SampleIndex becomes 1. Each sample then adds one, so 1 becomes 2. A null index stays
		/// null after a sample because nullable addition lifts.
		/// </summary>
		protected virtual void UpdateHeaderStateAfterMeasure(bool isAfterBlank)
        {
	        if (_notExecuteBlank)
	        {
		        return;
	        }
            // The blank-OK text is shown only after a blank and cleared after a sample. The ??
            // guards against a missing resource string.
            HeaderViewModel.MeasurementInfo = isAfterBlank ? Strings.strBlankOk ?? "" : "";
            if (isAfterBlank)
            {
                HeaderViewModel.ResetTimer();

                HeaderViewModel.AutoMeasureIsEnabled = true;
                // Only the first blank flips the auto options to auto measure and hides auto
                // blank. Later blanks leave the user's choices alone.
                if (!_hasBlanked)
                {
                    _hasBlanked = true;
                    HeaderViewModel.AutoBlankIsChecked = false;
                    HeaderViewModel.AutoMeasureIsChecked = true;
                    HeaderViewModel.IsAutoBlankVisible = false;
                }
                if (string.IsNullOrEmpty(HeaderViewModel.NameBase) || HeaderViewModel.NameBase == Strings.strBlank)
                {
                    HeaderViewModel.NameBase = Strings.strSample;
                }
                HeaderViewModel.SampleIndex = HeaderViewModel.SampleIndex ?? 1;
            }
            else
            {
                HeaderViewModel.SampleIndex = HeaderViewModel.SampleIndex + 1;
            }
            HeaderViewModel.NameBaseEnabled = true;
            // With auto naming off, NameBase is cleared after every measurement, including after
            // it was just set to the sample name.
            if (!HeaderViewModel.IsAutoNamingChecked)
            {
                HeaderViewModel.NameBase = string.Empty;
            }
        }

        /// <summary>
        /// Called after each measurement's data update; the base version does nothing.
        /// </summary>
        protected override void UpdatePlotViewsOnDataLoaded()
        {
        }

        /// <summary>
        /// The order is status, analysis for samples only, rows, header naming, plots, the measured
        /// flag, selection of the newest row, then the event.
        /// </summary>
        protected virtual void UpdateExperimentWithMeasurementData(bool isAfterBlank, MeasurementTO measurementTo)
        {
            CurrentMeasurementTo = measurementTo;
            // A null measurement is only logged. The steps below still run, and no rows are added
            // for it.
            if (CurrentMeasurementTo == null)
            {
                Logger.LogError("Measure does not return data");
            }

            ViewModel.InstrumentMeasureStatus = isAfterBlank ? InstrumentMeasureStatus.PreMeasureBlanked : InstrumentMeasureStatus.PostMeasureSampled;
            if(!isAfterBlank)
            {
                ProcessAnalysisResult();
            }
            UpdateDataAfterMeasure();
            UpdateHeaderStateAfterMeasure(isAfterBlank);
            UpdatePlotViewsOnDataLoaded();
            _hasMeasured = true;

            if (!isAfterBlank)
            {
                // Selects the last row of the list, which is the newest when rows were added
                // above.
                ViewModel.SelectedSpectralData = ViewModel.SpectralDataList[ViewModel.SpectralDataList.Count - 1];
            }

            OnUpdateExperimentWithMeasurementData?.Invoke(CurrentMeasurementTo, isAfterBlank);
        }


        /// <summary>
        /// Refreshes every header command that depends on status or page availability. The auto
        /// toggles follow IsPageAvailable, so they are disabled while a measurement runs.
        /// </summary>
        private void UpdateHeaderButtonState()
        {
            HeaderViewModel.BlankCommand.RaiseCanExecuteChanged();
            HeaderViewModel.MeasureCommand.RaiseCanExecuteChanged();
            HeaderViewModel.EndCommand.RaiseCanExecuteChanged();
            HeaderViewModel.ExportCommand.RaiseCanExecuteChanged();
            HeaderViewModel.PrintCommand.RaiseCanExecuteChanged();

            HeaderViewModel.AutoBlankIsEnabled = ViewModel.IsPageAvailable;
            HeaderViewModel.AutoMeasureIsEnabled = ViewModel.IsPageAvailable;
        }

        private void UpdatePlotState()
        {
            // In case error interruption
            ViewModel.ShowPlotView = string.IsNullOrEmpty(ViewModel.ServiceError) && string.IsNullOrEmpty(ViewModel.InstrumentError);
        }

        /// <summary>
        /// Uses the mapped error text when one exists; otherwise joins the prefix and code with a
        /// space, so prefix "X" and code "42" give "X 42".
        /// </summary>
        private string InterpretError(string measurementFailed, string errorCode)
        {
	        var errorString = ErrorManager.GetErrorStringByCode(errorCode);
	        if (!string.IsNullOrEmpty(errorString))
	        {
		        return errorString;
	        }
            return measurementFailed + " " + errorCode;
        }

	    protected virtual void HandleInstrumentArmStatusChangedEvent(IInstrumentArmStatusChangedEvent instrumentArmStatusChangedEvent)
        {
            // Auto triggering applies only on the pedestal. Arm events during cuvette use are
            // ignored, as are arm movements other than Down.
            if (HeaderViewModel.Location != "Pedestal") return;

            if (instrumentArmStatusChangedEvent.InstrumentArmStatus == InstrumentArmStatus.Down)
            {
                // Auto blank takes precedence over auto measure. Each runs only if its can-execute
                // check passes at that moment.
                if (HeaderViewModel.AutoBlankIsChecked && CanMeasureBlankExecute())
                {
                    MeasureBlank();
                }
                else if (HeaderViewModel.AutoMeasureIsChecked && CanMeasureSampleExecute())
                {
                    MeasureSample();
                }
            }
        }

        /// <summary>
        /// Instrument loss sets ConnectionError and locks the page. Measure-server loss only sets
        /// the service error text. Full connection clears both errors and, before any measurement,
        /// restarts initialization.
        /// </summary>
        protected virtual void HandleConnectionStateChanged(IConnectionStateChanged stateChangedEvent)
        {
            if (!stateChangedEvent.NewState.IsInstrumentConnected)
            {
                ViewModel.InstrumentError = Strings.InstrumentNotConnected;
                ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.ConnectionError;
                ViewModel.IsPageAvailable = false;
            }
            else if (!stateChangedEvent.NewState.IsMeasureServerConnected)
            {
                ViewModel.ServiceError = Strings.MeasureServerNotConnected;
            }
            else
            {
                ViewModel.InstrumentError = String.Empty;
                ViewModel.ServiceError = String.Empty;
                if (!_hasMeasured)
                {
                    StartInstrumentInitCommand(true);
                }
            }

            UpdatePlotState();

            // The chart is cleared 50 ms later on the UI thread. ClearPlotView skips this once a
            // blank exists, so measured data survives a reconnect.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(50);
                Extensions.RunOnUI(ClearPlotView);
            });

            UpdateHeaderButtonState();
        }

        private void ClearPlotView()
        {
            if (!_hasBlanked)
            {
                ViewModel.ChartViewModel.ClearPlotView();
            }
        }

        protected virtual void StartInstrumentInitCommand(bool connectionChanged = false)
        {
            // The intensity and camera screens never start initialization here, and they also skip
            // the Initializing status and the self-check dialog.
            if (ViewModel.ApplicationType == "DiagnosticsCamera" || ViewModel.ApplicationType == "DiagnosticsIntensityCheck")
            {
                return;
            }
            if (!connectionChanged)
            {
                MeasureEngineClient.StartInstrumentInitCommand();
            }
            else
            {
                // On a reconnect, the services are checked and repaired every 200 ms, with no
                // attempt limit, until they pass. After a further wait, init is sent from the
                // continuation.
                Task.Factory.StartNew(() =>
                {
                    var troubleshooter = new ServicesTroubleshooter();
                    while (true)
                    {
                        troubleshooter.CheckAndTryFixingAsync().Wait();

                        if (troubleshooter.ServicesChecker.IsPassed)
                            break;
                        Thread.Sleep(200);
                    }
                }).ContinueWith((tsk) =>
                {
                    Thread.Sleep(3000); // Calibration can go incorrect if starts to early
                    MeasureEngineClient.StartInstrumentInitCommand();
                });
            }
            // Both paths set Initializing and show the self-check dialog immediately. On the
            // reconnect path this happens before the command is actually sent.
            ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.Initializing;
            DialogService.ShowSelfCheckDialogAsync();
        }

        protected virtual void HandleWorkflowUserInteractionEvent(NanoDropQC.Common.Contracts.InstrumentEngine.IWorkflowUserInteractionEvent userInteractionEvent)
        {
            // A lower-arm request opens its dialog. Any other interaction type closes that dialog
            // by name.
            if (userInteractionEvent.WorkflowUserInteraction.InteractionType == InteractionType.LowerArm)
            {
                DialogService.ShowLowerArmDialogAsync();
            }
            else
            {
                DialogService.CloseDialog("LowerArmDialog");
            }
        }

        /// <summary>
        /// Mirrors SubscribeEvents handler for handler, so that handlers and composite commands do
        /// not stay attached after leaving the page.
        /// </summary>
        public override void UnsubscribeEvents()
        {
            EventAggregator.GetEvent<PubSubEvent<IInstrumentInitProgressEvent>>().Unsubscribe(HandleInstrumentInitProgressEvent);
            EventAggregator.GetEvent<PubSubEvent<IBlankMeasurementProgressEvent>>().Unsubscribe(HandleBlankMeasurementProgressEvent);
            EventAggregator.GetEvent<PubSubEvent<ISampleMeasurementProgressEvent>>().Unsubscribe(HandleSampleMeasurementProgressEvent);
            EventAggregator.GetEvent<PubSubEvent<IInstrumentArmStatusChangedEvent>>().Unsubscribe(HandleInstrumentArmStatusChangedEvent);
            EventAggregator.GetEvent<PubSubEvent<IConnectionStateChanged>>().Unsubscribe(HandleConnectionStateChanged);
            EventAggregator.GetEvent<PubSubEvent<NanoDropQC.Common.Contracts.InstrumentEngine.IWorkflowUserInteractionEvent>>().Unsubscribe(HandleWorkflowUserInteractionEvent);
            EventAggregator.GetEvent<PopupLayerCloseEvent>().Unsubscribe(HandlePopupLayerClose);
            CompositeCommands.DoBlankCommand.UnregisterCommand(HeaderViewModel.BlankCommand);
            CompositeCommands.DoSampleCommand.UnregisterCommand(HeaderViewModel.MeasureCommand);
        }

        /// <summary>
        /// Refreshes the buttons before a sample is deleted by the base class flow.
        /// </summary>
        protected override void PreDeleteSample()
        {
            UpdateHeaderButtonState();
        }

        /// <summary>
        /// Hook called first in OnNavigatedFrom, before the handlers are detached and state is
        /// reset.
        /// </summary>
        public virtual void SaveExperimentSetup()
        {
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            HeaderViewModel.IsVerifyVisible = false;
            HeaderViewModel.IsSignVisible = false;
            HeaderViewModel.IsExportEnabled = GlobalSettings.HasNoSecurity;
            HeaderViewModel.IsPrintEnabled = GlobalSettings.HasNoSecurity;

            // The measurement limit counts per visit, because it is reset on every arrival.
            _curMeasurementCount = 0;

            ApplicationViewName viewName = ApplicationViewName.Home;
            // Maps the application to the view name announced in ApplicationChangeEvent. Any major
            // type not listed keeps Home, and unknown subtypes fall back to the group's general
            // view.
            switch (ViewModel.ApplicationMajorType)
            {
                case "UVVis":
                    viewName = ApplicationViewName.UVVis_Quant;
                    break;
                case "Chemometrics":
                    viewName = ApplicationViewName.Chemometrics;
                    break;
                case "Customs":
                    viewName = ApplicationViewName.Custom_Quant;
                    break;
                case "ProteinA280":
                    viewName = ApplicationViewName.Proteins280;
                    break;
                case "ProteinA205":
                    viewName = ApplicationViewName.Proteins205;
                    break;
                case "NucleicAcid":
                    switch (ViewModel.ApplicationType)
                    {
                        case "dsDNA":
                            viewName = ApplicationViewName.Nucleic_Acid_dsDNA;
                            break;
                        case "ssDNA":
                            viewName = ApplicationViewName.Nucleic_Acid_ssDNA;
                            break;
                        case "RNA":
                            viewName = ApplicationViewName.Nucleic_Acid_RNA;
                            break;
                        case "CustomNucleic":
                            viewName = ApplicationViewName.Nucleic_Acid_Custom;
                            break;
                        case "oDNA":
                            viewName = ApplicationViewName.Nucleic_Acid_oDNA;
                            break;
                        case "oRNA":
                            viewName = ApplicationViewName.Nucleic_Acid_oRNA;
                            break;
                        default:
                            viewName = ApplicationViewName.Nucleic_Acid;
                            break;
                    }
                    break;
                case "MicroArray":
                    viewName = ApplicationViewName.Microarray;
                    break;
                case "ProteinsAndLabels":
                    viewName = ApplicationViewName.Label_General;
                    break;
                case "Colorimetrics":
                    switch (ViewModel.ApplicationType)
                    {
                        case "ProteinBCA":
                            viewName = ApplicationViewName.Label_ProteinBCA;
                            break;
                        case "ProteinLowry":
                            viewName = ApplicationViewName.Label_ProteinLowry;
                            break;
                        case "ProteinBradford":
                            viewName = ApplicationViewName.Label_ProteinBradford;
                            break;
                        case "ProteinPierce660nm":
                            viewName = ApplicationViewName.Label_ProteinPIERCE660nm;
                            break;
                        default:
                            viewName = ApplicationViewName.Label_Colorimetrics;
                            break;
                    }
                    break;
            }

            EventAggregator.GetEvent<ApplicationChangeEvent>().Publish(viewName);

            // Subscribed before the checks below, so GoBack and the init events already have their
            // handlers attached.
            SubscribeEvents();

            GlobalSettings.UseCuvette = ConfigurationData.UseCuvette;

	        GlobalSettings.CurrentApplicationType = ViewModel.ApplicationType;
	        GlobalSettings.CurrentApplicationMajorType = ViewModel.ApplicationMajorType;

            // Without the setting checked here, the page shows a notification and immediately
            // navigates back through GoBack.
            if (!ConfigurationData.IsLCOnHomePage)
            {
                DialogService.ShowLCStateNotification();
                GoBack();
                return;
            }

            // A page already initializing returns here, which also skips ShowSetupDialog.
            if (ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.Initializing) return;

            if (ConnectionState.Current.IsInstrumentConnected)
            {
                ViewModel.ServiceError = String.Empty;
                ViewModel.InstrumentError = String.Empty;
                ViewModel.ShowPlotView = true;

                StartInstrumentInitCommand();
            }
            else
            {
                // With neither the instrument nor the server connected, only the service error is
                // set; the instrument error keeps its previous value.
                if (!ConnectionState.Current.IsMeasureServerConnected)
                    ViewModel.ServiceError = Strings.MeasureServerNotConnected;
                else
                {
                    ViewModel.ServiceError = String.Empty;
                    ViewModel.InstrumentError = Strings.InstrumentNotConnected;
                }
                UpdatePlotState();
            }

            ShowSetupDialog();
        }

        /// <summary>
        /// Always true, so navigation reuses this instance instead of creating a new one.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Setup is saved before the handlers are detached and CleanUp resets the state.
        /// </summary>
        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            SaveExperimentSetup();
            UnsubscribeEvents();
            CleanUp();
        }

        /// <summary>
        /// Returns the processor to its pre-measurement state. The measurement counter is reset by
        /// OnNavigatedTo instead.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            ViewModel.InstrumentMeasureStatus = InstrumentMeasureStatus.PowerOn;
            ViewModel.ShowPlotView = true;
            ExperimentId = Guid.Empty;
            CurrentSpectralData = null;
            _hasBlanked = false;
            _hasMeasured = false;
            _notExecuteBlank = false;
            _isSetupCompleted = true;
        }

        /// <summary>
        /// The counter is incremented before the check, so with a limit of 1000, attempts 1 to 1000
        /// pass. The 1001st and every later attempt in the same visit show a notification, lock the
        /// page on the UI thread and return false.
        /// </summary>
        private bool VerifyMeasurementsCount()
        {
            _curMeasurementCount++;
            if (_curMeasurementCount > MaxMeasurementCount)
            {
                Extensions.RunOnUI(() =>
                {
                    DialogService.ShowNotification(Strings.strMeasurementCount, Strings.strNumberOfMeasurementsTooBig);
                    ViewModel.IsPageAvailable = false;
                    UpdateHeaderButtonState();
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Empty hook for applications that offer a load dialog.
        /// </summary>
        public virtual void ShowLoadDialog()
        {
            // Show load dialog for application
        }
    }
}
