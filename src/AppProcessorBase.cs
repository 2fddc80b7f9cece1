/*
 * Provides the shared page logic for spectral-measurement screens. A subclass supplies navigation,
 * event wiring and plot updates, while SetupViewModel binds the view model's delete, rename, back,
 * export and print commands once. Each edit follows one pattern: subscribe a handler on the event
 * aggregator, send the request to the data engine, and update local state at once. When the
 * engine's reply event arrives, the handler writes audit entries, may start signing, and
 * unsubscribes. MeasurementTOs holds the measurement records and is kept in step with
 * ViewModel.SpectralDataList by Id. _isDataChanged marks edits made to history data, and
 * _isAvaibleToExit is set once a reply is handled without a forced signature pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.CommonUI.PlotView;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;

using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

using SecurityInterfaces;

namespace Pegasus.Client.Modules.AppBase
{
    /// <summary>
    /// The class handles all the events on page
    /// </summary>
    public abstract class AppProcessorBase<T, T1> : IAppProcessor where T : SpectralDataInfo where T1 : ViewModelBase<T>
    {
        #region Fields

        /// <summary>
        /// The measure engine client.
        /// </summary>
        protected readonly IMeasureEngineClient MeasureEngineClient;

        /// <summary>
        /// The region manager.
        /// </summary>
        protected readonly IRegionManager RegionManager;

        /// <summary>
        /// The dialog service.
        /// </summary>
        protected readonly IDialogService DialogService;

        /// <summary>
        /// The event aggregator.
        /// </summary>
        protected readonly IEventAggregator EventAggregator;

        /// <summary>
        /// The data engine client.
        /// </summary>
        protected readonly IDataEngineClient DataEngineClient;

        /// <summary>
        /// The signature engine client.
        /// </summary>
        protected readonly ISignatureEngineClient SignatureEngineClient;

        /// <summary>
        /// The view model.
        /// </summary>
        protected ViewModelBase<T> ViewModel;

        /// <summary>
        /// The current measurement.
        /// </summary>
        protected MeasurementTO CurrentMeasurementTo;

        /// <summary>
        /// The logger.
        /// </summary>
        protected ILogger Logger;

        /// <summary>
        /// The selected experiment.
        /// </summary>
        protected Experiment SelectedExperiment;

        /// <summary>
        /// The variable _concreteViewModel.
        /// </summary>
        private T1 _concreteViewModel;

        /// <summary>
        /// The variable selectedListToDelete.
        /// </summary>
        private List<T> selectedListToDelete;

        /// <summary>
        /// Indicates whether the page may be left.
        /// </summary>
        protected bool _isAvaibleToExit;

        /// <summary>
        /// Indicates whether the data has been changed.
        /// </summary>
        protected bool _isDataChanged;

        #endregion

        /// <summary>
        /// Gets Measurement Traceobject.
        /// </summary>
        public List<MeasurementTO> MeasurementTOs { get; } = new List<MeasurementTO>();

        #region Properties

        /// <summary>
        /// Gets HeaderViewModel.
        /// </summary>
        protected MeasureHeaderViewModel HeaderViewModel { get; private set; }

        /// <summary>
        /// Gets viewmodel.
        /// </summary>
        protected SpectralDataViewModel<T> ChartViewModel { get; private set; }

        /// <summary>
        /// Gets or sets ID of selected experiment.
        /// </summary>
        protected Guid ExperimentId { get; set; } = Guid.Empty;

        /// <summary>
        /// Gets or sets the experiment name.
        /// </summary>
        protected string ExperimentName { get; set; }

        /// <summary>
        /// Gets or sets the ViewModel.
        /// </summary>
        protected T1 ConcreteViewModel
        {
            get
            {
                return _concreteViewModel;
            }

            // The setter is private, so SetupViewModel is the only place that assigns it.
            private set
            {
                _concreteViewModel = value;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The six services are stored exactly as given, with no null checks, so a missing service
        /// only shows up when a method first uses it.
        /// </summary>
        protected AppProcessorBase(
            IMeasureEngineClient measureEngineClient,
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient,
            ISignatureEngineClient signatureEngineClient)
        {
            // The logger is named after the runtime type, so each subclass logs under its own
            // class name rather than under this base class.
            Logger = CommonLogger.GetCurrent(GetType().Name);

            MeasureEngineClient = measureEngineClient;
            RegionManager = regionManager;
            DialogService = dialogService;
            EventAggregator = eventAggregator;
            DataEngineClient = dataEngineClient;
            SignatureEngineClient = signatureEngineClient;
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Navigates back.
        /// </summary>
        public abstract void GoBack();

        /// <summary>
        /// Subscribes the events.
        /// </summary>
        public abstract void SubscribeEvents();

        /// <summary>
        /// Unsubscribes the events.
        /// </summary>
        public abstract void UnsubscribeEvents();

        /// <summary>
        /// Update Plot views
        /// </summary>
        protected abstract void UpdatePlotViewsOnDataLoaded();

        /// <summary>
        /// Called when [navigated to].
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public abstract void OnNavigatedTo(NavigationContext navigationContext);

        /// <summary>
        /// Determines whether [is navigation target] [the specified navigation context].
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        /// <returns>returns true/false.</returns>
        public abstract bool IsNavigationTarget(NavigationContext navigationContext);

        /// <summary>
        /// Called when [navigated off].
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public abstract void OnNavigatedFrom(NavigationContext navigationContext);

        /// <summary>
        /// Setup ViewModel
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        public virtual void SetupViewModel<T2>(ViewModelBase<T2> viewModel) where T2 : SpectralDataInfo
        {
            // Setup happens once per processor: once ViewModel is set, later calls return without
            // rebinding any command.
            if (ViewModel != null)
            {
                return;
            }

            // The cast succeeds only when the passed view model is a ViewModelBase<T>. For a view
            // model of another spectral type, ViewModel stays null and the method returns, so a
            // later call can still bind.
            ViewModel = viewModel as ViewModelBase<T>;

            if (ViewModel == null)
            {
                return;
            }

            // The command handlers and their can-execute checks are methods of the view model
            // passed in, not of this processor.
            ViewModel.DeleteSampleCommand = new DelegateCommand(viewModel.DeleteSample, viewModel.CanDeleteSample);
            ViewModel.UpdateSampleCommand = new DelegateCommand<string>(viewModel.UpdateSampleName);

            // HeaderViewModel and ChartViewModel are cached here. CleanUp and ExportData use them
            // without null checks, so they rely on a successful SetupViewModel call first.
            HeaderViewModel = ViewModel.HeaderViewModel;
            HeaderViewModel.BackCommand = new DelegateCommand(viewModel.GoBack);
            HeaderViewModel.ExportCommand = new DelegateCommand(viewModel.ExportData, viewModel.CanExportData);
            HeaderViewModel.PrintCommand = new DelegateCommand(viewModel.PrintData, viewModel.CanPrintData);

            ChartViewModel = ViewModel.ChartViewModel;

            // ConcreteViewModel keeps its first non-null value. It stays null if the view model is
            // not a T1, and PrintData dereferences it without a check.
            if (ConcreteViewModel != null)
            {
                return;
            }

            ConcreteViewModel = viewModel as T1;
        }

        /// <summary>
        /// Process Analysis Result
        /// </summary>
        protected virtual void ProcessAnalysisResult()
        {
        }

        /// <summary>
        /// Can Print data
        /// </summary>
        /// <returns>Function returns true or false.</returns>
        public virtual bool CanPrintData()
        {
            // Returns true only when the list exists and holds at least one sample. A null list
            // yields null, which the "== true" comparison turns into false.
            return ViewModel.SpectralDataList?.Any(i => i.IsSample) == true;
        }

        /// <summary>
        /// Print Data
        /// </summary>
        public virtual void PrintData()
        {
            List<MeasurementTO> printTOList;

            // Records of type "Blank" are left out of every printout.
            if (ConcreteViewModel.ApplicationMajorType != "Diagnostics")
            {
                printTOList = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            }
            else
            {
                printTOList = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();

                // For these two diagnostic types, only the last remaining record is printed. For
                // example, five non-blank records become a one-item list holding the fifth.
                if ((ConcreteViewModel.ApplicationType == "DiagnosticsIntensityCheck" ||
                    ConcreteViewModel.ApplicationType == "DiagnosticsCamera") && printTOList.Count > 0)
                {
                    // intensity check contains multiple records with same transferid print last one only
                    MeasurementTO lastPrintTO = printTOList.Last();

                    printTOList = new List<MeasurementTO> { lastPrintTO };
                }
            }

            // When nothing is left to print, the method returns without showing a report.
            if (!printTOList.Any())
            {
                return;
            }

            #region GetPrintReport

            try
            {
                // The template is looked up as a named ServiceLocator registration, keyed by the
                // first record's AppTypeSearchable. A failed lookup or a failing template is
                // caught below and only logged.
                string reportType = printTOList.First().AppTypeSearchable;

                ServiceLocator.Current
                    .GetInstance<IReportTemplate>(reportType)
                    .ViewReportTemplate(printTOList);
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }

            #endregion
        }

        /// <summary>
        /// Show SignDialog and return;
        /// </summary>
        private void ShowSignDialogAndReturn()
        {
            // The "Reason" parameter marks the sign dialog as an export signature. The dialog's
            // result comes back through SignDialogCallback.
            DialogParameters parameters = new DialogParameters();
            parameters.Add("Reason", "Export");
            DialogService.ShowSignDialog(parameters, SignDialogCallback);
        }

        /// <summary>
        /// Handles callback from sign dialog.
        /// </summary>
        /// <param name="result">Result from SignDialog.</param>
        private void SignDialogCallback(IDialogResult result)
        {
            bool verifyResult = false;
            // Signing goes ahead only when the dialog returns a "VerifyResult" of true. A result
            // that is neither verified nor Cancel does nothing.
            if (result.Parameters.TryGetValue("VerifyResult", out verifyResult) == true &&
                verifyResult == true)
            {
                ///Sign Export experiment
                string reasonString = "Export - the record has been exported";
                string userName     = string.Empty;
                // The reason and user name are read from the dialog's parameters and passed to
                // SignData together with the current ExperimentId.
                result.Parameters.TryGetValue("ReasonString", out reasonString);
                result.Parameters.TryGetValue("Username", out userName);
                SignData(ExperimentId, userName, reasonString);
                return;
            }

            // A cancelled dialog only writes an audit entry recording that the signature was
            // cancelled.
            if (result.Result == ButtonResult.Cancel)
            {
                string message = $"The signature for expertment {ExperimentId} is cancelled.";
                List<string> auditInfo = new List<string>() { message, string.Empty, string.Empty };
                GlobalSettings.SecurityService.AddAuditEvent(
                    AuditEventId.Action_Performed,
                    AuditEventCategory.E_SignatureInternal,
                    AuditEventSeverity.Information,
                    auditInfo,
                    string.Empty,
                    Guid.NewGuid(),
                    "Signature");
            }
        }

        /// <summary>
        /// Sign Experiment
        /// </summary>
        /// <param name="experimentId">ExperimentId to sign</param>
        /// <param name="signer">Signer name</param>
        /// <param name="reason">Reason for Signing</param>
        private void SignData(Guid experimentId, string signer, string reason)
        {
            // The request goes to the signature engine for the given experiment, and its outcome
            // arrives later as an IExperimentExportEvent.
            SignatureEngineClient.SignExperiment(experimentId, signer, reason);
            // The export-event handler is attached only after the sign request has been sent, and
            // each call adds another subscription; HandleExperimentExportEvent removes it in its
            // finally block, so each handler call detaches it.
            EventAggregator.GetEvent<PubSubEvent<IExperimentExportEvent>>().Subscribe(HandleExperimentExportEvent);
        }

        /// <summary>
        /// Handles Experiment Export message.
        /// </summary>
        /// <param name="message">Message from DataEngine</param>
        private void HandleExperimentExportEvent(IExperimentExportEvent message)
        {
            try
            {
                // When IsSucceeded is false, nothing is audited; the finally block still detaches
                // the handler.
                if (message.IsSucceeded)
                {
                    // The UI work is marshalled through RunOnUI. After the notification, the sign
                    // dialog opens again, and its result returns through SignDialogCallback.
                    Extensions.RunOnUI(() =>
                    {
                        ///show notification when export method signature is complete
                        DialogService.ShowNotification(Strings.VerifySignedMethod, Strings.SuccessfullySignedMethod);
                        ShowSignDialogAndReturn();
                    });

                    // This audit entry is written on the handler's thread, outside the UI action.
                    // message.Reason fills the second audit field.
                    string auditMessage = "Experiment export " + ExperimentName + " was signed.";
                    List<string> auditInfo = new List<string>() { auditMessage, message.Reason, string.Empty };
                    GlobalSettings.SecurityService.AddAuditEvent(
                        AuditEventId.Record_Signed,
                        AuditEventCategory.E_SignatureInternal,
                        AuditEventSeverity.Information,
                        auditInfo,
                        string.Empty,
                        Guid.NewGuid(),
                        "Signature");
                }
            }
            catch (Exception)
            {
                // An exception in the success path is recorded as a sign-failure audit entry
                // instead of propagating.
                string auditMessage = "Experiment export signned failed.";
                List<string> auditInfo = new List<string>() { auditMessage, message.Reason, string.Empty };
                GlobalSettings.SecurityService.AddAuditEvent(
                AuditEventId.Signed_Failed,
                AuditEventCategory.E_SignatureInternal,
                AuditEventSeverity.Information,
                auditInfo,
                string.Empty,
                Guid.NewGuid(),
                "Signature");
            }
            finally
            {
                // This runs on every path, so each delivered event removes one subscription.
                EventAggregator.GetEvent<PubSubEvent<IExperimentExportEvent>>().Unsubscribe(HandleExperimentExportEvent);
            }
        }

        /// <summary>
        /// Can Export Data
        /// </summary>
        /// <returns>returns true/false.</returns>
        public bool CanExportData()
        {
            // Uses the same rule as CanPrintData, but this method is not virtual.
            return ViewModel.SpectralDataList?.Any(i => i.IsSample) == true;
        }

        /// <summary>
        /// Export Data
        /// </summary>
        public virtual void ExportData()
        {
            // Only samples are counted. The times come from sorting the whole list by
            // MeasurementTime and taking the earliest and latest sample. For example, samples at
            // t=3 and t=7 plus a non-sample at t=1 give 3 and 7. First and Last throw when there
            // is no sample, a case CanExportData rules out when it guards the command.
            var measurementCount = ViewModel.SpectralDataList.Where(m => m.IsSample).ToList().Count;
            var firstMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).First(m => m.IsSample).MeasurementTime;
            var lastMeasurementTime = ViewModel.SpectralDataList.OrderBy(m => m.MeasurementTime).Last(m => m.IsSample).MeasurementTime;

            DialogParameters dialogParameters = new DialogParameters();

            // The dialog receives a one-item list of ExperimentDetails. The name is taken from the
            // header, not from ExperimentName.
            dialogParameters.Add(
                "ExperimentDetails",
                new List<ExperimentDetails>()
                {
                    new ExperimentDetails()
                    {
                        ApplicationMajorType  = ViewModel.ApplicationMajorType,
                        ApplicationType       = ViewModel.ApplicationType,
                        ExperimentId          = ExperimentId,
                        ExperimentName        = HeaderViewModel.ExperimentName,
                        FirstMeasurementTime  = firstMeasurementTime,
                        LastMeasurementTime   = lastMeasurementTime,
                        MeasurementCount      = measurementCount
                    }
                });

            // No callback is passed, so the dialog's result is not handled here.
            DialogService.ShowDialog("ExportDataDialog", dialogParameters, null);
        }

        /// <summary>
        /// Can Delete Sample
        /// </summary>
        public virtual bool CanDeleteSample()
        {
            // Deleting is allowed only when every selected entry is a sample. An empty selection
            // also passes, because All is true on an empty sequence, while a null selection yields
            // false.
            return ViewModel.SelectedSpectralDataList?.All(i => i.IsSample) == true;
        }

        /// <summary>
        /// Pre Delete Sample
        /// </summary>
        protected virtual void PreDeleteSample()
        {
        }

        /// <summary>
        /// Delete Sample
        /// </summary>
        public void DeleteSamples()
        {
            // Nothing changes unless the user confirms with OK.
            var messageBoxResult = MessageBoxWPF.Show(
                            Strings.SampleDeleteConfirmation,
                            string.Empty,
                            MessageBoxButton.OKCancel,
                            false);

            if (messageBoxResult != MessageBoxWPF.MessageBoxResultWPF.OK)
            {
                return;
            }

            // The subclass hook runs after confirmation and before the selection is copied.
            PreDeleteSample();

            // The selection is copied into a field so the loop below and HandleSampleDeleteEvent
            // later work from a fixed list while SpectralDataList changes.
            selectedListToDelete = ViewModel.SelectedSpectralDataList.ToList();

            if (ViewModel.IsFromHistory)
            {
                _isDataChanged = true;
            }

            // Subscribing before the request means a reply cannot arrive before a handler is
            // attached.
            EventAggregator.GetEvent<PubSubEvent<ISampleDeleteEvent>>().Subscribe(HandleSampleDeleteEvent);
            DataEngineClient.DeleteSamples(selectedListToDelete.Select(s => s.Id).ToList(), ExperimentId);

            // Records, list entries and chart are updated at once, without waiting for the
            // engine's reply; a failed reply does not restore them.
            RemoveSelectedMeasurementTOs(selectedListToDelete);

            foreach (var item in selectedListToDelete)
            {
                ViewModel.SpectralDataList.Remove(item);
            }

            // The chart series are rebuilt from the shortened list.
            ViewModel.ChartViewModel.PopulateSeries();
        }

        /// <summary>
        /// Handles the sample delete event.
        /// </summary>
        /// <param name="sampleDeleteEvent">The sample delete event.</param>
        private void HandleSampleDeleteEvent(ISampleDeleteEvent sampleDeleteEvent)
        {
            // If IsDone is not true, nothing is audited and _isAvaibleToExit is left unchanged;
            // the handler still detaches below.
            if (sampleDeleteEvent.IsDone == true)
            {
                // One audit entry is written per deleted sample, and one sign attempt for the
                // whole delete.
                foreach (var item in selectedListToDelete)
                {
                    string experimentName = "Experiment " + ExperimentName;
                    List<string> auditInfo = new List<string>() { experimentName, string.Empty, item.SampleName };
                    string eventSummary = "\"" + item.SampleName + "\" was deleted from experiment " + ExperimentName + ".";
                    GlobalSettings.SecurityService.AddAuditEvent(
                        AuditEventId.Object_Deleted,
                        AuditEventCategory.Measurement,
                        AuditEventSeverity.Information,
                        auditInfo,
                        eventSummary,
                        Guid.NewGuid(),
                        "Measurement");
                }
                // The whole delete gets one signing attempt, made after one audit entry has been
                // written per deleted sample.
                SignExperimentAfterUpdate();
            }
            EventAggregator.GetEvent<PubSubEvent<ISampleDeleteEvent>>().Unsubscribe(HandleSampleDeleteEvent);
        }

        /// <summary>
        /// Update Sample Name
        /// </summary>
        /// <param name="sampleName">The sample name.</param>
        public void UpdateSampleName(string sampleName)
        {
            var selectedSpectralDataInfo = ViewModel.SelectedSpectralData;
            // A missing selection or an unchanged name returns early, so no request or audit entry
            // is made.
            if (selectedSpectralDataInfo == null || sampleName == selectedSpectralDataInfo.SampleName)
            {
                return;
            }

            selectedSpectralDataInfo.SampleName = sampleName;
            // Single throws unless exactly one record carries the selected entry's Id.
            MeasurementTOs.Single(m => m.Id == selectedSpectralDataInfo.Id).SampleName = sampleName;
            UpdateSelectedMeasurement(sampleName);
        }

        /// <summary>
        /// Update Experiment Name
        /// </summary>
        /// <param name="experimentName">The experiment name.</param>
        public void UpdateExperimentName(string experimentName)
        {
            // Renaming only applies to experiments opened from history, and only to a new name.
            // Otherwise nothing changes, not even ExperimentName.
            if (ViewModel.IsFromHistory && experimentName != ExperimentName)
            {
                _isDataChanged = true;
                ExperimentName = experimentName;
                // As with deletes, the handler is subscribed before the request and removes itself
                // after one reply.
                EventAggregator.GetEvent<PubSubEvent<IExperimentNameUpdateEvent>>().Subscribe(HandleExperimentNameUpdateEvent);
                DataEngineClient.UpdateExperimentName(ExperimentId, experimentName);
            }
        }

        /// <summary>
        /// Handle AuditLog for experiment name changed.
        /// </summary>
        /// <param name="experimentNameUpdateEvent">The experiment name update event.</param>
        private void HandleExperimentNameUpdateEvent(IExperimentNameUpdateEvent experimentNameUpdateEvent)
        {
            // A reply that is not done still marks the page as available to exit, with no audit
            // entry and no signing.
            if (experimentNameUpdateEvent.IsDone == true)
            {
                // The old and new names come from the event, not from local fields.
                string experimentName = "Experiment name changed from \"" + experimentNameUpdateEvent.OldName + "\"" + "  to " + "\"" + experimentNameUpdateEvent.NewName + "\".";
                List<string> auditInfo = new List<string>() { experimentName, string.Empty, experimentNameUpdateEvent.NewName };
                string eventSummary = "Experiment name changed from" + "\" " + experimentNameUpdateEvent.OldName + "\"" + "  to " + "\"" + experimentNameUpdateEvent.NewName + "\".";
                GlobalSettings.SecurityService.AddAuditEvent(
                    AuditEventId.Action_Performed,
                    AuditEventCategory.Measurement,
                    AuditEventSeverity.Information,
                    auditInfo,
                    eventSummary,
                    Guid.NewGuid(),
                    "Experiment");
                SignExperimentAfterUpdate();
            }
            else
            {
                _isAvaibleToExit = true;
            }
            EventAggregator.GetEvent<PubSubEvent<IExperimentNameUpdateEvent>>().Unsubscribe(HandleExperimentNameUpdateEvent);
        }

        /// <summary>
        /// Remove selected MeasurementTOs from deleted list
        /// </summary>
        /// <param name="selectedSpectralDataInfos">The selectedSpectralDataInfos.</param>
        private void RemoveSelectedMeasurementTOs(List<T> selectedSpectralDataInfos)
        {
            // Null or empty input leaves MeasurementTOs unchanged.
            if (selectedSpectralDataInfos == null || !selectedSpectralDataInfos.Any())
            {
                return;
            }

            // Removes every record whose Id matches any given entry. The Id list is rebuilt for
            // each record, so the work grows as records times selected entries.
            MeasurementTOs.RemoveAll(delegate (MeasurementTO m) { return selectedSpectralDataInfos.Select(i => i.Id).Contains(m.Id); });
        }

        /// <summary>
        /// Remove MeasurementTOs from deleted list
        /// </summary>
        private void RemoveSelectedMeasurementTO()
        {
            // With nothing selected, no record is removed and the count stays as it is.
            if (ViewModel.SelectedSpectralData == null)
            {
                return;
            }

            // The matches are copied with ToList first, because removing from MeasurementTOs while
            // its Where query is being enumerated would throw.
            var removedList = MeasurementTOs
                .Where(t => t.Id == ViewModel.SelectedSpectralData.Id).ToList();

            // The experiment's MeasurementCount drops by one per call, whatever the number of
            // matched records.
            if (SelectedExperiment != null)
            {
                SelectedExperiment.MeasurementCount--;
            }

            foreach (var item in removedList)
            {
                MeasurementTOs.Remove(item);
            }
        }

        /// <summary>
        /// Updates the name of the selected measurement.
        /// </summary>
        /// <param name="sampleName">The sample name.</param>
        private void UpdateSelectedMeasurement(string sampleName)
        {
            // With no selection, no request is sent and no flag is set.
            if (ViewModel.SelectedSpectralData == null)
            {
                return;
            }

            if (ViewModel.IsFromHistory)
            {
                _isDataChanged = true;
            }

            // The reply handler is attached before the request is sent and detaches itself after
            // one reply.
            EventAggregator.GetEvent<PubSubEvent<ISampleNameUpdateEvent>>().Subscribe(HandleSampleNameUpdateEvent);
            DataEngineClient.UpdateSampleName(ViewModel.SelectedSpectralData.Id, sampleName);
            // The chart legend changes at once, without waiting for the engine's reply.
            ViewModel.ChartViewModel.UpdateLegend(ViewModel.SelectedSpectralData, sampleName);
        }

        /// <summary>
        /// Handle auditlog for samplename changed.
        /// </summary>
        /// <param name="sampleNameUpdateEvent">The sample name update event.</param>
        private void HandleSampleNameUpdateEvent(ISampleNameUpdateEvent sampleNameUpdateEvent)
        {
            // Only a completed rename is audited and may lead to signing; any other reply just
            // marks the page as available to exit.
            if (sampleNameUpdateEvent.IsDone == true)
            {
                string experimentName = "The experiment " + "\"" + ExperimentName + "\"" + " was modified.\n The data " + "\"" + sampleNameUpdateEvent.OldName + "\"" + " changed to " + "\"" + sampleNameUpdateEvent.NewName + " \"";
                List<string> auditInfo = new List<string>() { experimentName, string.Empty, sampleNameUpdateEvent.NewName };
                string eventSummary = "The experiment " + "\"" + ExperimentName + "\"" + " was modified.\n The data " + "\"" + sampleNameUpdateEvent.OldName + "\"" + " changed to " + "\"" + sampleNameUpdateEvent.NewName + " \"";
                GlobalSettings.SecurityService.AddAuditEvent(
                    AuditEventId.Action_Performed,
                    AuditEventCategory.Measurement,
                    AuditEventSeverity.Information,
                    auditInfo,
                    eventSummary,
                    Guid.NewGuid(),
                    "Measurement");
                SignExperimentAfterUpdate();
            }
            else
            {
                _isAvaibleToExit = true;
            }
            EventAggregator.GetEvent<PubSubEvent<ISampleNameUpdateEvent>>().Unsubscribe(HandleSampleNameUpdateEvent);
        }

        /// <summary>
        /// Sign the Experiment after update.
        /// </summary>
        private void SignExperimentAfterUpdate()
        {
            // Only history processors can sign. For other processors, or when security is off or
            // the policy value is false, the page is marked exitable at once.
            var processor = this as AppHistoryProcessorBase<T, T1>;
            if (processor != null && !GlobalSettings.HasNoSecurity &&
                GlobalSettings.SecurityService.GetBooleanPolicyValue("options ForceSignHistory"))
            {
                // Sign is queued on the dispatcher and runs later, and _isAvaibleToExit is
                // deliberately left unset on this path.
                ServiceLocator.Current.GetInstance<IDispatcherService>()
                    .BeginInvoke(() =>
                    {
                        processor.Sign();
                    });
                return;
            }
            _isAvaibleToExit = true;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Clears the measurements, the data list, the chart and the header.
        /// </summary>
        public virtual void CleanUp()
        {
            // Clears the records, the list, the chart and the header. The header and chart must
            // already be set by SetupViewModel, or this throws.
            GlobalSettings.ShowCleanAndSampleNotification = true;
            MeasurementTOs?.Clear();
            HeaderViewModel.NameBaseEnabled = false;
            ViewModel.SpectralDataList?.Clear();
            ChartViewModel.ResetAll();
            HeaderViewModel.Reset();
            // Clearing the history flag means later deletes and renames no longer set
            // _isDataChanged, and experiment renames are ignored.
            if (ViewModel.IsFromHistory)
            {
                ViewModel.IsFromHistory = false;
            }
        }

        #endregion
    }
}
