/*
 * Test harness that runs a dsDNA measure screen against stub engines. Dialogs records each dialog,
 * answers modal ones at once through Answer and keeps the callback of the latest non-modal one for
 * the test to call. Screen builds the engines on one shared event aggregator and store, installs
 * its services as the global service locator, sets global settings, registers a processor maker
 * for its major type and creates the view model. Tests drive it with Open, Blanked or Run, each
 * ending in Wait, and Dispose navigates away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using CommonServiceLocator;
using Example;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using SecurityInterfaces;
using Stubs.Engines;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Records the dialogs a screen opens; a modal one gets the answer the test gives.
    /// </summary>
    public class Dialogs : IDialogService
    {
        /// <summary>
        /// Every access locks the list and Names returns a copy, so readers stay consistent if
        /// dialogs open on another thread.
        /// </summary>
        private readonly List<(string Name, IDialogParameters Parameters)> _shown = new List<(string, IDialogParameters)>();

        /// <summary>
        /// Defaults to OK with no parameters; tests swap it for other answers, such as Signed.
        /// </summary>
        public Func<string, IDialogParameters, IDialogResult> Answer { get; set; } = (name, parameters) => new DialogResult(ButtonResult.OK);

        /// <summary>
        /// Null until Show runs; each Show overwrites it.
        /// </summary>
        public Action<IDialogResult> PopupCallback { get; private set; }

        public List<string> Names
        {
            get
            {
                lock (_shown)
                {
                    return _shown.Select(s => s.Name).ToList();
                }
            }
        }

        public static IDialogResult Signed(string user, string reason)
        {
            // An OK result carrying VerifyResult true with the user and reason, shaped for use as
            // Answer.
            return new DialogResult(ButtonResult.OK, new DialogParameters { { "VerifyResult", true }, { "Username", user }, { "ReasonString", reason } });
        }

        public IDialogParameters Last(string name)
        {
            lock (_shown)
            {
                // For a name never shown, LastOrDefault gives the default tuple, so the result is
                // null.
                return _shown.LastOrDefault(s => s.Name == name).Parameters;
            }
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            // The callback is kept, not called, so the popup stays open until the test invokes
            // PopupCallback.
            Record(name, parameters);
            PopupCallback = callback;
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            Record(name, parameters);
            // Answered with the test's answer before ShowDialog returns.
            callback?.Invoke(Answer(name, parameters));
        }

        private void Record(string name, IDialogParameters parameters)
        {
            lock (_shown)
            {
                _shown.Add((name, parameters));
            }
        }
    }

    /// <summary>
    /// A dsDNA screen wired as the example's host wires it. Its app type is its own unless given,
    /// so that the factory, which keeps one processor a type for the process, makes it a new one.
    /// </summary>
    public sealed class Screen : IDisposable
    {
        /// <summary>
        /// Counter shared by all screens in the process; Interlocked keeps generated names
        /// distinct, so the third screen is Screen3.
        /// </summary>
        private static int _screens;
        /// <summary>
        /// Wait pumps this dispatcher, so a screen is driven from the thread that created it.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public Screen(string applicationType = null, string majorType = "NucleicAcid")
        {
            // The engines share Events and Store with each other, and through Events with the view
            // model.
            Measure = new MeasureEngine(Events, Store);
            Data = new DataEngine(Events, Store);
            Signature = new SignatureEngine(Events, Store);
            Navigation = new ConsoleNavigation(Output);
            ApplicationType = applicationType ?? "Screen" + Interlocked.Increment(ref _screens);
            var locator = new Locator();
            locator.Register<IEventAggregator>(Events);
            locator.Register<ISignatureEngineClient>(Signature);
            locator.Register<IDispatcherService>(new DispatcherService(_dispatcher));
            // The global provider now returns this locator, so the latest screen's services win;
            // the report template is keyed by this screen's app type.
            locator.Register<IReportTemplate>(new TextReportTemplate(Output), ApplicationType);
            ServiceLocator.SetLocatorProvider(() => locator);
            // Only these rights are granted here; others are left as the security service has
            // them.
            foreach (var right in new[] { "EditExperimentName", "EditSample", "DeleteSample" })
            {
                Security.SetAccess(right, true);
            }

            GlobalSettings.SecurityService = Security;
            GlobalSettings.HasNoSecurity = false;
            ConfigurationData.UseCuvette = false;
            ConfigurationData.IsLCOnHomePage = true;
            ErrorManager.LoadErrorMaping();
            // The maker captures this screen's engines, dialogs and navigation; with a fresh app
            // type the factory has no cached processor and calls it.
            AppProcessorFactory.RegisterProcessor(majorType + "MeasureProcessor", () => new NucleicAcidMeasureProcessor(Measure, Navigation, Events, Dialogs, Data, Signature));
            ViewModel = new NucleicAcidViewModel(Measure, Navigation, Events, Dialogs, Data) { ApplicationType = ApplicationType, ApplicationMajorType = majorType };
        }

        public string ApplicationType { get; }

        public EventAggregator Events { get; } = new EventAggregator();

        public MeasurementStore Store { get; } = new MeasurementStore();

        public MeasureEngine Measure { get; }

        public DataEngine Data { get; }

        public SignatureEngine Signature { get; }

        public SecurityService Security { get; } = new SecurityService();

        public Dialogs Dialogs { get; } = new Dialogs();

        public StringWriter Output { get; } = new StringWriter();

        public ConsoleNavigation Navigation { get; }

        public NucleicAcidViewModel ViewModel { get; }

        public MeasureHeaderViewModel Header => ViewModel.HeaderViewModel;

        /// <summary>
        /// A snapshot list, so later changes to the view model's list do not alter it.
        /// </summary>
        public List<SpectralDataInfo> Rows => ViewModel.SpectralDataList.ToList();

        public List<AuditEntry> Audit => Security.AuditEntries;

        /// <summary>
        /// Titles of the chart series currently visible.
        /// </summary>
        public List<string> VisibleSeries => ViewModel.ChartViewModel.PlotModel.Series.Where(s => s.IsVisible).Select(s => s.Title).ToList();

        /// <summary>
        /// Opens the measure screen and closes the clean-and-blank prompt, which measures the blank.
        /// </summary>
        public Screen Blanked()
        {
            Open();
            // Open leaves the prompt's callback in PopupCallback; Wait lets the blank measurement
            // and its screen updates finish.
            Dialogs.PopupCallback(new DialogResult(ButtonResult.OK));
            Wait();
            return this;
        }

        public void Open()
        {
            Navigation.Enter(ViewModel, new NavigationParameters());
            Wait();
        }

        public void OpenHistory(Experiment experiment)
        {
            Navigation.Enter(ViewModel, new NavigationParameters { { "History", true }, { "LoadedExperiment", experiment } });
            Wait();
        }

        public void Run(ICommand command, object parameter = null)
        {
            // A disabled command fails the test here instead of being executed anyway.
            Assert.True(command.CanExecute(parameter));
            command.Execute(parameter);
            Wait();
        }

        /// <summary>
        /// Waits for the engines' answers and runs what was queued on the dispatcher.
        /// </summary>
        public void Wait()
        {
            do
            {
                // Each round waits up to 20 seconds for the engines, then runs a frame that ends
                // only when a Background item, queued behind higher-priority work, gets its turn.
                // If that work started the engines again, the zero-wait check fails and the loop
                // repeats.
                Assert.True(EngineBase.WaitIdle(TimeSpan.FromSeconds(20)));
                var frame = new DispatcherFrame();
                _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            while (!EngineBase.WaitIdle(TimeSpan.Zero));
        }

        /// <summary>
        /// Stores an experiment of this app type: a blank and two samples, not in time order; in
        /// the older form the measurements have no type.
        /// </summary>
        public Experiment StoreExperiment(bool olderForm)
        {
            var start = new DateTime(2026, 11, 2, 9, 0, 0);
            // The older form leaves MeasurementType null; otherwise it is Blank or Sample by name.
            // AppTypeSearchable ties each measurement to this screen's app type.
            MeasurementTO Measurement(string name, int minute) => new MeasurementTO
            {
                Id = Guid.NewGuid(),
                DateTime = start.AddMinutes(minute),
                SampleName = name,
                MeasurementType = olderForm ? null : name == "Blank" ? "Blank" : "Sample",
                AppTypeSearchable = ApplicationType
            };
            var experiment = new Experiment { Id = Guid.NewGuid(), Name = "Stored run", Tags = { "archive" } };
            // Added in the order minute 2, 0, 1; the result is the experiment found again in the
            // store by id.
            Store.AddExperiment(experiment, new[] { Measurement("Sample 2", 2), Measurement("Blank", 0), Measurement("Sample 1", 1) });
            return Store.FindExperiment(experiment.Id);
        }

        public void Dispose()
        {
            // Navigates the content region to TestEnd so the screen is left as in the app, then
            // drains what that sets off.
            Navigation.RequestNavigate("ContentRegion", "TestEnd");
            Wait();
        }
    }
}
