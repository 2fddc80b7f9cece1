/*
 * Runs the dsDNA screen on the console. Main wires an event aggregator, a measurement store, the
 * engines, a service locator, security rights and two screens, stores one older experiment, then
 * reads one command a line. Execute acts on whatever screen ConsoleNavigation shows, mostly by
 * running a header or screen ICommand through Run, which prints instead of acting when the command
 * cannot run. After every command, even one that threw, WaitForAnswers pumps the dispatcher until
 * the engines are idle. PrintState then shows the screen, any open popup and only the audit
 * entries that the command added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using CommonServiceLocator;
using Pegasus.Client.Core.CommonUI.PlotView;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Commands;
using Pegasus.Client.Core.Infrastructure.Events;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Prism.Events;
using Prism.Regions;
using SecurityInterfaces;
using Stubs.Engines;

namespace Example
{
    /// <summary>
    /// A console host of the dsDNA screen: it wires the module to the engine stand-ins and runs one
    /// typed command a line, then shows the screen's state and the audit entries the command added.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Lists the words Execute handles; keep the two in step when adding a case.
        /// </summary>
        private const string Help = @"commands:
  open                      open the dsDNA measure screen (init, then the clean-and-blank prompt)
  ok                        close the open popup with OK (the clean-and-blank prompt starts a blank)
  blank | blank-key         measure a blank: the header's button | the client's Blank command
  sample | sample-key       measure a sample: the header's button | the client's Sample command
  fail init|blank|sample C  the instrument fails the next one with reason code C
  retry                     choose retry on the popup layer
  auto blank|sample on|off  check or clear the header's auto blank / auto measure box
  arm                       the instrument's arm goes down
  disconnect instrument|server, connect
  arm-up | arm-lowered      the workflow asks to lower the arm | the arm is lowered
  rename NAME               rename the selected row
  select N[,N...]           select grid rows by number
  series N                  pick the plot's series N
  export | print | end | back | cuvette
  list                      the stored experiments
  history N                 open stored experiment N (once a run)
  sign | verify | tags      on a history screen
  name NAME                 edit the experiment name in the header
  forcesign on|off          the security policy 'options ForceSignHistory'
  help | quit";

        /// <summary>
        /// Set once in Main and shared by Execute, WaitForAnswers and PrintState.
        /// </summary>
        private static TextWriter _output;
        private static MeasurementStore _store;
        private static MeasureEngine _measureEngine;
        private static SecurityService _security;
        private static ConsoleDialogService _dialogs;
        private static ConsoleNavigation _navigation;
        private static NucleicAcidViewModel _measureScreen;
        /// <summary>
        /// A separate instance for stored experiments, so a history visit never mixes with the
        /// measuring screen's rows and header.
        /// </summary>
        private static NucleicAcidViewModel _historyScreen;
        private static Dispatcher _dispatcher;
        /// <summary>
        /// Set once a history screen is entered: ConsoleNavigation never calls a history screen's
        /// OnNavigatedFrom, so _historyScreen is entered at most once a run.
        /// </summary>
        private static bool _historyOpened;

        public static void Main()
        {
            _output = Console.Out;
            var events = new EventAggregator();
            _store = new MeasurementStore();
            _measureEngine = new MeasureEngine(events, _store);
            var dataEngine = new DataEngine(events, _store);
            // Captured on the main thread; WaitForAnswers pushes frames on it, so work queued
            // through DispatcherService runs during that wait.
            _dispatcher = Dispatcher.CurrentDispatcher;

            var locator = new Locator();
            locator.Register<IEventAggregator>(events);
            locator.Register<ISignatureEngineClient>(new SignatureEngine(events, _store));
            locator.Register<IDispatcherService>(new DispatcherService(_dispatcher));
            locator.Register<IReportTemplate>(new TextReportTemplate(_output), "dsDNA");
            // The locator is set before the screens are built and any command runs, since
            // processor factories and the "retry" command read ServiceLocator.Current.
            ServiceLocator.SetLocatorProvider(() => locator);

            _security = new SecurityService();
            // Only these three rights are granted here.
            foreach (var right in new[] { "EditExperimentName", "EditSample", "DeleteSample" })
            {
                _security.SetAccess(right, true);
            }

            GlobalSettings.SecurityService = _security;
            ErrorManager.LoadErrorMaping();
            // Stored before any command, so "list" shows it as number 1 and "history 1" opens it.
            StoreOlderExperiment();

            // The dialogs get the same data engine as the screens, so names and tags typed into
            // dialogs land in the same store.
            _dialogs = new ConsoleDialogService(Console.In, _output, events, dataEngine);
            _navigation = new ConsoleNavigation(_output);
            _measureScreen = new NucleicAcidViewModel(_measureEngine, _navigation, events, _dialogs, dataEngine);
            _historyScreen = new NucleicAcidViewModel(_measureEngine, _navigation, events, _dialogs, dataEngine);
            events.GetEvent<ApplicationChangeEvent>().Subscribe(view => _output.WriteLine($"  [view] {view}"));

            _output.WriteLine("dsDNA screen example; stand-ins: instrument, engines, security, dialogs. Type help for the commands.");
            string line;
            // Prompt only writes "> " and returns true, so the loop ends on end of input or
            // "quit".
            while (Prompt() && (line = Console.ReadLine()) != null)
            {
                // Echoes piped input so the transcript shows each command.
                if (Console.IsInputRedirected)
                {
                    _output.WriteLine(line);
                }

                // At most two parts, the command and the rest, so "rename Sample 7" gives "rename"
                // and "Sample 7".
                var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                if (words[0] == "quit")
                {
                    break;
                }

                // Taken before the command so that PrintState prints only the audit entries this
                // command added.
                var auditCount = _security.AuditEntries.Count;
                try
                {
                    Execute(words[0], words.Length > 1 ? words[1] : string.Empty);
                }
                catch (Exception e)
                {
                    _output.WriteLine($"  error: {e.Message}");
                }

                WaitForAnswers();
                PrintState(auditCount);
            }
        }

        private static void Execute(string command, string argument)
        {
            // Both are null when no screen is shown; commands reached through "?." print "not on
            // this screen" from Run, and the others throw, which the loop prints as an error.
            var screen = _navigation.Current;
            var header = screen?.HeaderViewModel;
            // True for any argument ending in "on", for example "blank on"; anything else, "off"
            // included, gives false.
            var on = argument.EndsWith("on");
            switch (command)
            {
                case "help":
                    _output.WriteLine(Help);
                    break;
                case "open":
                    _navigation.Enter(_measureScreen, new NavigationParameters());
                    break;
                case "ok":
                    if (!_dialogs.ClosePopupWithOk())
                    {
                        _output.WriteLine("  no popup is open");
                    }

                    break;
                case "blank":
                    Run(header?.BlankCommand);
                    break;
                case "blank-key":
                    Run(CompositeCommands.DoBlankCommand);
                    break;
                case "sample":
                    Run(header?.MeasureCommand);
                    break;
                case "sample-key":
                    Run(CompositeCommands.DoSampleCommand);
                    break;
                case "fail":
                    var parts = argument.Split(' ');
                    // "fail blank 12" calls FailNext("blank", "12"); without a code, parts[1]
                    // throws and the loop reports it.
                    _measureEngine.FailNext(parts[0], parts[1]);
                    break;
                case "retry":
                    // ConsoleDialogService closes any open popup when it receives "retry".
                    ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<PopupLayerCloseEvent>().Publish("retry");
                    break;
                case "auto":
                    if (argument.StartsWith("blank"))
                    {
                        header.AutoBlankIsChecked = on;
                    }
                    else
                    {
                        header.AutoMeasureIsChecked = on;
                    }

                    break;
                case "arm":
                    _measureEngine.ArmDown();
                    break;
                case "disconnect":
                    // "disconnect instrument" gives (false, true), "disconnect server" gives
                    // (true, false), and any other argument gives (true, true).
                    _measureEngine.SetConnection(argument != "instrument", argument != "server");
                    break;
                case "connect":
                    _measureEngine.SetConnection(true, true);
                    break;
                case "arm-up":
                    _measureEngine.AskUser(InteractionType.LowerArm);
                    break;
                case "arm-lowered":
                    _measureEngine.AskUser(InteractionType.ArmLowered);
                    break;
                case "rename":
                    Run(screen?.UpdateSampleCommand, argument);
                    break;
                case "select":
                    // Numbers are 1-based as printed: "select 2,3" takes rows 2 and 3, makes the
                    // first one SelectedSpectralData, then hands all of them to the selection
                    // command.
                    var rows = argument.Split(',').Select(n => screen.SpectralDataList[int.Parse(n) - 1]).ToList();
                    screen.SelectedSpectralData = rows.First();
                    Run(screen.SpectralDataSelectionHandleCommand, rows);
                    break;
                case "series":
                    // The 1-based number picks from the plot's series, and the chart must be a
                    // SpectralView or the cast throws.
                    Run(((SpectralView)screen.ChartViewModel).SeriesSelectedCommand, screen.ChartViewModel.PlotModel.Series[int.Parse(argument) - 1]);
                    break;
                case "export":
                    Run(header?.ExportCommand);
                    break;
                case "print":
                    Run(header?.PrintCommand);
                    break;
                case "end":
                    Run(header?.EndCommand);
                    break;
                case "back":
                    Run(header?.BackCommand);
                    break;
                case "cuvette":
                    Run(header?.OpenCuvetteSettingsCommand);
                    break;
                case "list":
                    var number = 1;
                    // Numbered from 1 in store order, the same numbering "history N" uses.
                    foreach (var experiment in _store.Experiments)
                    {
                        _output.WriteLine($"  {number++}  {ConsoleDialogService.Describe(experiment)}, {_store.GetMeasurements(experiment.Id).Count} measurements");
                    }

                    break;
                case "history":
                    if (_historyOpened)
                    {
                        _output.WriteLine("  a history screen was opened in this run; leaving it needs WPF, so start the example again to open another");
                        break;
                    }

                    _historyOpened = true;
                    var stored = _store.Experiments[int.Parse(argument) - 1];
                    _navigation.Enter(_historyScreen, new NavigationParameters { { "History", true }, { "LoadedExperiment", stored } });
                    break;
                case "sign":
                    Run(header?.SignCommand);
                    break;
                case "verify":
                    Run(header?.VerifyCommand);
                    break;
                case "tags":
                    Run(header?.ManageTagsCommand);
                    break;
                case "name":
                    // Sets the header name first, as typing into the box would, then runs the
                    // update with the same text.
                    header.ExperimentName = argument;
                    Run(header.UpdateExperimentNameCommand, argument);
                    break;
                case "forcesign":
                    // Only the argument's ending decides, as with "auto".
                    _security.SetPolicy("options ForceSignHistory", on);
                    break;
                default:
                    _output.WriteLine($"  unknown command '{command}'; type help");
                    break;
            }
        }

        private static bool Prompt()
        {
            _output.Write("> ");
            return true;
        }

        /// <summary>
        /// Runs a command as its button would: not at all while it cannot run.
        /// </summary>
        private static void Run(ICommand command, object parameter = null)
        {
            if (command == null)
            {
                // A null command means the current screen or header offers none.
                _output.WriteLine("  not on this screen");
            }
            else if (!command.CanExecute(parameter))
            {
                _output.WriteLine("  not available now");
            }
            else
            {
                command.Execute(parameter);
            }
        }

        /// <summary>
        /// Waits until the engines have answered and the work queued on the dispatcher has run; after
        /// a reconnect, until the instrument init that follows the services check has finished.
        /// </summary>
        private static void WaitForAnswers()
        {
            // Each pass sleeps briefly, waits without limit for the engines, then pushes a frame
            // that ends when a Background-priority item runs, after the higher-priority dispatcher
            // work already queued.
            var watch = Stopwatch.StartNew();
            do
            {
                Thread.Sleep(20);
                EngineBase.WaitIdle(TimeSpan.MaxValue);
                var frame = new DispatcherFrame();
                _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            // Repeats while dispatcher work has started the engines again, or while the screen is
            // still initializing, for at most 30 seconds in the second case.
            while (!EngineBase.WaitIdle(TimeSpan.Zero)
                   || (_navigation.Current?.InstrumentMeasureStatus == InstrumentMeasureStatus.Initializing && watch.Elapsed < TimeSpan.FromSeconds(30)));
        }

        private static void PrintState(int auditCount)
        {
            var screen = _navigation.Current;
            if (screen != null)
            {
                var header = screen.HeaderViewModel;
                // Errors are appended only when set, and TrimEnd removes the blanks that empty
                // errors leave.
                _output.WriteLine($"  status {screen.InstrumentMeasureStatus}, page {(screen.IsPageAvailable ? "free" : "locked")}, plot {(screen.ShowPlotView ? "shown" : "hidden")} {screen.InstrumentError} {screen.ServiceError}".TrimEnd());
                _output.WriteLine($"  header: experiment '{header.ExperimentName}', next '{header.NextSampleName}', info '{header.MeasurementInfo}', error '{header.MeasurementError}', {header.Location}, auto blank {(header.AutoBlankIsChecked ? "on" : "off")}, auto measure {(header.AutoMeasureIsChecked ? "on" : "off")}");
                var number = 1;
                foreach (var row in screen.SpectralDataList)
                {
                    // ">" marks the row that is the same object as SelectedSpectralData; rows are
                    // numbered from 1, as "select" expects.
                    _output.WriteLine($"  {number++}{(row == screen.SelectedSpectralData ? ">" : " ")} {row.SampleName} ({(row.IsSample ? "sample" : "blank")}, {row.MeasurementTime:HH:mm:ss.fff})");
                }

                // Lists the titles of the visible series only.
                _output.WriteLine($"  plot: {string.Join(", ", screen.ChartViewModel.PlotModel.Series.Where(s => s.IsVisible).Select(s => s.Title))}");
            }

            if (_dialogs.Popup != null)
            {
                _output.WriteLine($"  popup open: {_dialogs.Popup}");
            }

            // Skip passes over the entries that existed before the command; each line shows only
            // the first item of AdditionalInfo.
            foreach (var entry in _security.AuditEntries.Skip(auditCount))
            {
                _output.WriteLine($"  audit: {entry.EventId} [{entry.ObjectType}] {entry.AdditionalInfo.First()}");
            }
        }

        /// <summary>
        /// A dsDNA experiment stored in the older form: its measurements carry no type.
        /// </summary>
        private static void StoreOlderExperiment()
        {
            // The blank is at the start and the samples follow at +1 and +2 minutes, listed out of
            // time order; none of the measurements has a type.
            var start = DateTime.Now.AddDays(-30);
            var measurements = new List<MeasurementTO>
            {
                new MeasurementTO { Id = Guid.NewGuid(), DateTime = start.AddMinutes(2), SampleName = "Sample 2", AppTypeSearchable = "dsDNA" },
                new MeasurementTO { Id = Guid.NewGuid(), DateTime = start, SampleName = "Blank", AppTypeSearchable = "dsDNA" },
                new MeasurementTO { Id = Guid.NewGuid(), DateTime = start.AddMinutes(1), SampleName = "Sample 1", AppTypeSearchable = "dsDNA" }
            };
            // MeasurementCount and the time span cover only the two samples, so
            // FirstMeasurementTime is Sample 1's time, not the blank's.
            var experiment = new Experiment { Id = Guid.NewGuid(), Name = "dsDNA run of last month", Tags = { "archive" }, MeasurementCount = 2, FirstMeasurementTime = start.AddMinutes(1), LastMeasurementTime = start.AddMinutes(2) };
            _store.AddExperiment(experiment, measurements);
        }
    }
}
