/*
 * Holds the state a measure or history screen's header binds to, as change-notifying properties
 * that the owning screen sets and the view reads. Most properties are plain setters that notify
 * only on a real change. NameBase, SampleIndex and IsAutoNamingChecked also announce
 * NextSampleName, the one computed value, because it has no field of its own to notify from. The
 * commands have public setters and are left null here, so the screen must assign them before the
 * view uses them. Reset clears per-experiment state between experiments, while the visibility and
 * enablement flags survive it.
 */
using System;
using System.Collections.Generic;
using Pegasus.Client.Core.Infrastructure;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace Pegasus.Client.Core.CommonUI.Header
{
    /// <summary>
    /// The header of a measure or history screen: experiment name and tags, instrument status,
    /// measurement info and error, sample naming, and the screen's commands.
    /// </summary>
    public class MeasureHeaderViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Protected, so a derived header can reach the aggregator and region manager passed to the
        /// constructor.
        /// </summary>
        protected readonly IEventAggregator EventAggregator;
        protected readonly IRegionManager RegionManager;
        private string _nameBase;
        /// <summary>
        /// Null while no index is in use, which makes NextSampleName fall back to the name base
        /// alone.
        /// </summary>
        private int? _sampleIndex;
        private string _experimentName;
        private List<string> _tags;
        private InstrumentMeasureStatus _instrumentMeasureStatus;
        private string _measurementInfo;
        private string _measurementError;
        private string _location;
        private DateTime? _timerStart;
        private bool _isAutoNamingVisible;
        private bool _isAutoNamingChecked;
        private bool _isSignVisible;
        private bool _isVerifyVisible;
        private bool _isHistoryMode;
        private bool _isExperimentNameReadonly;
        private bool _nameBaseEnabled;
        private bool _isUsePedestal;
        private bool _isBlankVisible;
        private bool _isAutoBlankVisible;
        private bool _autoBlankIsEnabled;
        private bool _autoBlankIsChecked;
        private bool _measureVisibility;
        private bool _isAutoMeasureVisible;
        private bool _autoMeasureIsEnabled;
        private bool _autoMeasureIsChecked;
        private bool _isExportEnabled;
        private bool _isPrintEnabled;
        private bool _isCuvetteVisible;
        private bool _isSampleNameVisible;
        private bool _showCloseWarning;

        #endregion

        #region Constructor

        public MeasureHeaderViewModel(IEventAggregator eventAggregator, IRegionManager regionManager)
        {
            EventAggregator = eventAggregator;
            RegionManager = regionManager;
            // Auto naming starts on. It is set through the field, so no change notification is
            // raised during construction. Reset leaves this flag alone, so the user's choice
            // carries across experiments.
            _isAutoNamingChecked = true;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Takes the edited name as its parameter; like the other commands, it is assigned from
        /// outside this class.
        /// </summary>
        public DelegateCommand<string> UpdateExperimentNameCommand { get; set; }

        public DelegateCommand ManageTagsCommand { get; set; }

        public DelegateCommand SignCommand { get; set; }

        public DelegateCommand VerifyCommand { get; set; }

        public DelegateCommand BackCommand { get; set; }

        public DelegateCommand ExportCommand { get; set; }

        public DelegateCommand PrintCommand { get; set; }

        public DelegateCommand LoadCommand { get; set; }

        public DelegateCommand SetupCommand { get; set; }

        public DelegateCommand BlankCommand { get; set; }

        public DelegateCommand MeasureCommand { get; set; }

        public DelegateCommand EndCommand { get; set; }

        public DelegateCommand OpenCuvetteSettingsCommand { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// SetProperty raises PropertyChanged only when the new value differs, so setting the same
        /// name twice notifies once.
        /// </summary>
        public string ExperimentName { get => _experimentName; set => SetProperty(ref _experimentName, value); }

        /// <summary>
        /// Replacing the list notifies the view; adding to or removing from the same list does not,
        /// because List&lt;string&gt; raises no change events.
        /// </summary>
        public List<string> Tags { get => _tags; set => SetProperty(ref _tags, value); }

        public InstrumentMeasureStatus InstrumentMeasureStatus { get => _instrumentMeasureStatus; set => SetProperty(ref _instrumentMeasureStatus, value); }

        public string MeasurementInfo { get => _measurementInfo; set => SetProperty(ref _measurementInfo, value); }

        public string MeasurementError { get => _measurementError; set => SetProperty(ref _measurementError, value); }

        public string Location { get => _location; set => SetProperty(ref _location, value); }

        /// <summary>
        /// Null means no timer is running; ResetTimer sets it and Reset clears it.
        /// </summary>
        public DateTime? TimerStart { get => _timerStart; set => SetProperty(ref _timerStart, value); }

        public bool IsAutoNamingVisible { get => _isAutoNamingVisible; set => SetProperty(ref _isAutoNamingVisible, value); }

        public bool IsSignVisible { get => _isSignVisible; set => SetProperty(ref _isSignVisible, value); }

        public bool IsVerifyVisible { get => _isVerifyVisible; set => SetProperty(ref _isVerifyVisible, value); }

        public bool IsHistoryMode { get => _isHistoryMode; set => SetProperty(ref _isHistoryMode, value); }

        public bool IsExperimentNameReadonly { get => _isExperimentNameReadonly; set => SetProperty(ref _isExperimentNameReadonly, value); }

        public bool NameBaseEnabled { get => _nameBaseEnabled; set => SetProperty(ref _nameBaseEnabled, value); }

        public bool IsUsePedestal { get => _isUsePedestal; set => SetProperty(ref _isUsePedestal, value); }

        public bool IsBlankVisible { get => _isBlankVisible; set => SetProperty(ref _isBlankVisible, value); }

        public bool IsAutoBlankVisible { get => _isAutoBlankVisible; set => SetProperty(ref _isAutoBlankVisible, value); }

        public bool AutoBlankIsEnabled { get => _autoBlankIsEnabled; set => SetProperty(ref _autoBlankIsEnabled, value); }

        public bool AutoBlankIsChecked { get => _autoBlankIsChecked; set => SetProperty(ref _autoBlankIsChecked, value); }

        public bool MeasureVisibility { get => _measureVisibility; set => SetProperty(ref _measureVisibility, value); }

        public bool IsAutoMeasureVisible { get => _isAutoMeasureVisible; set => SetProperty(ref _isAutoMeasureVisible, value); }

        public bool AutoMeasureIsEnabled { get => _autoMeasureIsEnabled; set => SetProperty(ref _autoMeasureIsEnabled, value); }

        public bool AutoMeasureIsChecked { get => _autoMeasureIsChecked; set => SetProperty(ref _autoMeasureIsChecked, value); }

        public bool IsExportEnabled { get => _isExportEnabled; set => SetProperty(ref _isExportEnabled, value); }

        public bool IsPrintEnabled { get => _isPrintEnabled; set => SetProperty(ref _isPrintEnabled, value); }

        public bool IsCuvetteVisible { get => _isCuvetteVisible; set => SetProperty(ref _isCuvetteVisible, value); }

        public bool IsSampleNameVisible { get => _isSampleNameVisible; set => SetProperty(ref _isSampleNameVisible, value); }

        /// <summary>
        /// Within this class, only ToggleCloseWarning sets it true and only Reset sets it false.
        /// </summary>
        public bool ShowCloseWarning { get => _showCloseWarning; set => SetProperty(ref _showCloseWarning, value); }

        /// <summary>
        /// The first part of the next sample's name.
        /// </summary>
        public string NameBase
        {
            get => _nameBase;
            set
            {
                SetProperty(ref _nameBase, value);
                // Raised even when SetProperty found the value unchanged and raised nothing for
                // NameBase.
                RaisePropertyChanged(nameof(NextSampleName));
            }
        }

        /// <summary>
        /// The number the next sample gets when names are made automatically; null before the first
        /// blank.
        /// </summary>
        public int? SampleIndex
        {
            get => _sampleIndex;
            set
            {
                SetProperty(ref _sampleIndex, value);
                // Without this raise the view would keep showing the old next name, since
                // NextSampleName is only re-read on notification. For example, with base "Sample",
                // moving the index from 2 to 3 turns "Sample 2" into "Sample 3".
                RaisePropertyChanged(nameof(NextSampleName));
            }
        }

        public bool IsAutoNamingChecked
        {
            get => _isAutoNamingChecked;
            set
            {
                SetProperty(ref _isAutoNamingChecked, value);
                // Turning auto naming off with base "Sample" and index 3 changes NextSampleName
                // from "Sample 3" to "Sample".
                RaisePropertyChanged(nameof(NextSampleName));
            }
        }

        /// <summary>
        /// The name the next measurement gets: with auto naming and an index "NameBase Index",
        /// else the name base as typed.
        /// </summary>
        public string NextSampleName => IsAutoNamingChecked && SampleIndex.HasValue ? $"{NameBase} {SampleIndex}" : NameBase;

        #endregion

        #region Methods

        /// <summary>
        /// Clears what a measured or loaded experiment left in the header.
        /// </summary>
        public void Reset()
        {
            // Each setter below notifies the view. NameBase and SampleIndex each also raise
            // NextSampleName, which ends as "" once both are done.
            ExperimentName = string.Empty;
            // Null, not an empty list, so anything bound to Tags must accept null.
            Tags = null;
            NameBase = string.Empty;
            // Back to no index, so the next name is the bare base until an index is set again.
            SampleIndex = null;
            MeasurementInfo = string.Empty;
            MeasurementError = string.Empty;
            // Only the checked states are cleared; the visibility and enabled flags stay as the
            // screen set them.
            AutoBlankIsChecked = false;
            AutoMeasureIsChecked = false;
            ShowCloseWarning = false;
            TimerStart = null;
        }

        /// <summary>
        /// Switches the close warning on: once measuring has begun, closing the client warns that an
        /// experiment is open.
        /// </summary>
        public void ToggleCloseWarning()
        {
            // Sets and never clears: a second call changes nothing and raises no change, because
            // SetProperty sees the same value.
            ShowCloseWarning = true;
        }

        /// <summary>
        /// Restarts the timer the header shows the time since the last blank with.
        /// </summary>
        public void ResetTimer()
        {
            // Local clock time, from DateTime.Now.
            TimerStart = DateTime.Now;
        }

        public void SetLocation(string location)
        {
            Location = location;
            // Exact, case-sensitive match: "Pedestal" gives true, while "pedestal", any other
            // value or null gives false.
            IsUsePedestal = location == "Pedestal";
        }

        #endregion
    }
}
