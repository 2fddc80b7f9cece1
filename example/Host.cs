// The host's part of the example: console stand-ins for what the WPF shell gives a screen (its
// dialogs, its region navigation, the app type's report) and a service locator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonServiceLocator;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Events;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Example
{
    /// <summary>
    /// The host's service locator: instances registered by type and name.
    /// </summary>
    public class Locator : ServiceLocatorImplBase
    {
        /// <summary>
        /// Keys pair the requested type with a name, and an unnamed registration is stored under
        /// the empty string so that a lookup with a null key finds it; for example,
        /// Register&lt;IEventAggregator&gt;(events) is stored as (typeof(IEventAggregator), "").
        /// </summary>
        private readonly Dictionary<(Type, string), object> _instances = new Dictionary<(Type, string), object>();

        /// <summary>
        /// The key uses T, the static type at the call and not the instance's runtime type, so
        /// register under the interface the client asks for; a second registration with the same
        /// type and name replaces the first.
        /// </summary>
        public void Register<T>(T instance, string name = null)
        {
            _instances[(typeof(T), name ?? string.Empty)] = instance;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            // The indexer throws KeyNotFoundException for a pair nobody registered, for example a
            // report template asked for under an app type other than "dsDNA".
            return _instances[(serviceType, key ?? string.Empty)];
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            // Yields every instance registered for exactly this type, under any name; the query is
            // lazy and reads the dictionary only when enumerated.
            return _instances.Where(i => i.Key.Item1 == serviceType).Select(i => i.Value);
        }
    }

    /// <summary>
    /// The host's dialogs on the console: each prints with its parameters; a modal one asks for the
    /// answer it gives back. Popups share one layer: a new one replaces the open one, "ok" closes it
    /// with OK, and the client closes it through the popup layer's event.
    /// </summary>
    public class ConsoleDialogService : IDialogService
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly IDataEngineClient _dataEngineClient;
        /// <summary>
        /// Guards Popup and _popupCallback so that the name and its callback always change
        /// together, whether the console closes the popup or the popup-layer event does.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Callback of the open popup, kept so ClosePopupWithOk can hand it the OK result; it is
        /// null when no popup is open.
        /// </summary>
        private Action<IDialogResult> _popupCallback;

        public ConsoleDialogService(TextReader input, TextWriter output, IEventAggregator eventAggregator, IDataEngineClient dataEngineClient)
        {
            _input = input;
            _output = output;
            _dataEngineClient = dataEngineClient;
            // Every PopupLayerCloseEvent published on this aggregator reaches ClosePopup,
            // including the "retry" the console publishes.
            eventAggregator.GetEvent<PopupLayerCloseEvent>().Subscribe(ClosePopup);
        }

        /// <summary>
        /// Name of the open popup, or null; Program prints it after each command.
        /// </summary>
        public string Popup { get; private set; }

        /// <summary>
        /// Non-modal: prints and returns at once, keeping the callback for ClosePopupWithOk; a
        /// popup shown while another is open replaces it, and the replaced callback is never
        /// called.
        /// </summary>
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            Print("popup", name, parameters);
            lock (_lock)
            {
                Popup = name;
                _popupCallback = callback;
            }
        }

        /// <summary>
        /// Modal: reads the answer before returning and calls the callback synchronously, so the
        /// caller has the result before ShowDialog returns.
        /// </summary>
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            Print("dialog", name, parameters);
            var result = Answer(name, parameters);
            _output.WriteLine($"  [{name} closed: {result.Result}]");
            callback?.Invoke(result);
        }

        /// <summary>
        /// The user closes the open popup with OK.
        /// </summary>
        public bool ClosePopupWithOk()
        {
            // The callback is copied under the lock and the state is cleared before the callback
            // runs, so a popup that the callback opens in turn stays open.
            Action<IDialogResult> callback;
            lock (_lock)
            {
                if (Popup == null)
                {
                    return false;
                }

                callback = _popupCallback;
                Popup = null;
                _popupCallback = null;
            }

            _output.WriteLine("  [popup closed: OK]");
            callback?.Invoke(new DialogResult(ButtonResult.OK));
            return true;
        }

        /// <summary>
        /// Turns a dialog parameter into readable text; case order matters, because a string is
        /// also IEnumerable and would otherwise print as a list of characters.
        /// </summary>
        public static string Describe(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return text;
                case Signature signature:
                    // A signature that is no longer valid gets that note after its time, user and
                    // reason.
                    return $"{signature.SignAt:HH:mm:ss.fff} {signature.User} ({signature.Reason}){(signature.IsValid ? string.Empty : " no longer valid")}";
                case MeasurementTO measurement:
                    return measurement.SampleName;
                case ExperimentDetails details:
                    return $"{details.ExperimentName}: {details.MeasurementCount} samples of {details.ApplicationType}, {details.FirstMeasurementTime:T} to {details.LastMeasurementTime:T}";
                case Experiment experiment:
                    return $"{experiment.Name} [{string.Join(", ", experiment.Tags ?? new List<string>())}]";
                // A collection prints each item through Describe, for example "[Sample 1; Sample
                // 2]" for two measurements.
                case IEnumerable items:
                    return "[" + string.Join("; ", items.Cast<object>().Select(Describe)) + "]";
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// Closes the named popup, or any for "" or the user's "retry".
        /// </summary>
        private void ClosePopup(string name)
        {
            lock (_lock)
            {
                // An empty name or "retry" closes whatever popup is open, and any other name
                // closes only a popup of that name; closing this way drops the callback without
                // calling it, unlike ClosePopupWithOk.
                if (Popup != null && (name == string.Empty || name == "retry" || name == Popup))
                {
                    _output.WriteLine($"  [popup {Popup} closed]");
                    Popup = null;
                    _popupCallback = null;
                }
            }
        }

        /// <summary>
        /// Each known dialog asks only what it needs, while an unknown name closes with OK and asks
        /// nothing.
        /// </summary>
        private IDialogResult Answer(string name, IDialogParameters parameters)
        {
            switch (name)
            {
                case "EndExperimentDialog":
                    var experimentName = Ask("name of the ended experiment (empty cancels)");
                    if (experimentName == string.Empty)
                    {
                        return new DialogResult(ButtonResult.Cancel);
                    }

                    // The ended experiment is stored under its new name.
                    _dataEngineClient.UpdateExperimentNameAndTags(new Experiment
                    {
                        Id = parameters.GetValue<Guid>("ExperimentId"),
                        Name = experimentName,
                        MeasurementCount = parameters.GetValue<int>("MeasurementCount"),
                        FirstMeasurementTime = parameters.GetValue<DateTime>("FirstMeasurementTime"),
                        LastMeasurementTime = parameters.GetValue<DateTime>("LastMeasurementTime")
                    });
                    // The typed name goes back to the caller as ExperimentName.
                    return new DialogResult(ButtonResult.OK, new DialogParameters { { "ExperimentName", experimentName } });
                case "SignDialog":
                    var user = Ask("user who signs (empty cancels)");
                    if (user == string.Empty)
                    {
                        return new DialogResult(ButtonResult.Cancel);
                    }

                    // On OK the result always reports VerifyResult as true; the reason is asked
                    // only after a non-empty user.
                    return new DialogResult(ButtonResult.OK, new DialogParameters { { "VerifyResult", true }, { "Username", user }, { "ReasonString", Ask("reason") } });
                case "CuvetteSettingsDialog":
                    // Only the exact answer "c" selects the cuvette; any other answer, empty
                    // included, selects the pedestal, and the global ConfigurationData setting is
                    // written directly.
                    ConfigurationData.UseCuvette = Ask("measure in the cuvette or on the pedestal [c/p]") == "c";
                    return new DialogResult(ButtonResult.OK);
                case "ManageTagsDialog":
                    var experiment = parameters.GetValue<Experiment>("Experiment");
                    // The Experiment passed in is changed in place and then saved; for example,
                    // "archive, dsDNA" becomes the tags archive and dsDNA.
                    experiment.Tags = Ask("tags, separated by commas").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();
                    _dataEngineClient.UpdateExperimentNameAndTags(experiment);
                    return new DialogResult(ButtonResult.OK);
                default:
                    return new DialogResult(ButtonResult.OK);
            }
        }

        private string Ask(string question)
        {
            _output.Write($"  ? {question}: ");
            // End of input reads as an empty answer, which cancels the dialogs that treat empty as
            // cancel; with redirected input the answer is echoed so the transcript shows it.
            var answer = (_input.ReadLine() ?? string.Empty).Trim();
            if (Console.IsInputRedirected)
            {
                _output.WriteLine(answer);
            }

            return answer;
        }

        private void Print(string kind, string name, IDialogParameters parameters)
        {
            // Each parameter prints as key=value through Describe; TrimEnd drops the trailing
            // blank when there are no parameters.
            var values = parameters.Keys.Select(k => $"{k}={Describe(parameters.GetValue<object>(k))}");
            _output.WriteLine($"  [{kind}] {name} {string.Join(", ", values)}".TrimEnd());
        }
    }

    /// <summary>
    /// The host's navigation: it prints where it goes. Entering a screen calls its OnNavigatedTo
    /// with the region's parameters; leaving a measure screen calls its OnNavigatedFrom. A history
    /// screen is not left that way: its OnNavigatedFrom needs WPF's Application.
    /// </summary>
    public class ConsoleNavigation : IRegionManager, IRegionNavigationService, IRegionNavigationJournal, IRegion
    {
        private readonly TextWriter _output;

        public ConsoleNavigation(TextWriter output)
        {
            _output = output;
        }

        /// <summary>
        /// The screen now shown; it is null before "open" and after any navigation away.
        /// </summary>
        public NucleicAcidViewModel Current { get; private set; }

        /// <summary>
        /// This object serves as its own journal and region, so every NavigationContext it builds
        /// points back here.
        /// </summary>
        public IRegionNavigationJournal Journal => this;

        public IRegion Region => this;

        public object Context { get; set; }

        /// <summary>
        /// Leaves the current screen first, so its OnNavigatedFrom runs before the new screen's
        /// OnNavigatedTo; only the "History" key decides which label is printed.
        /// </summary>
        public void Enter(NucleicAcidViewModel screen, NavigationParameters parameters)
        {
            Leave();
            _output.WriteLine($"  [navigate] {(parameters.ContainsKey("History") ? "history" : "measure")} screen of {screen.ApplicationType}");
            Current = screen;
            screen.OnNavigatedTo(new NavigationContext(this, parameters));
        }

        public void RequestNavigate(string regionName, string source)
        {
            RequestNavigate(regionName, source, null);
        }

        /// <summary>
        /// Navigating to any other view leaves the screen, prints the target and reports success at
        /// once.
        /// </summary>
        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback)
        {
            Leave();
            _output.WriteLine($"  [navigate] {regionName} -> {source}");
            navigationCallback?.Invoke(new NavigationResult(true));
        }

        public void GoBack()
        {
            Leave();
            _output.WriteLine("  [navigate] back");
        }

        /// <summary>
        /// Current is cleared before OnNavigatedFrom runs, so anything that reads Current during
        /// the call sees no screen.
        /// </summary>
        private void Leave()
        {
            var screen = Current;
            Current = null;
            if (screen != null && !screen.IsFromHistory)
            {
                screen.OnNavigatedFrom(new NavigationContext(this, null));
            }
        }
    }

    /// <summary>
    /// The report of the dsDNA app type, as text.
    /// </summary>
    public class TextReportTemplate : IReportTemplate
    {
        private readonly TextWriter _output;

        public TextReportTemplate(TextWriter output)
        {
            _output = output;
        }

        public void ViewReportTemplate(List<MeasurementTO> measurements)
        {
            // The experiment name comes from the first measurement, so an empty list throws from
            // First().
            _output.WriteLine($"  [report] {measurements.First().ExperimentName}: {string.Join(", ", measurements.Select(m => $"{m.SampleName} ({m.DateTime:T})"))}");
        }
    }
}
