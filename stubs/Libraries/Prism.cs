// Stand-in for the Prism library (MVVM, commands, events, regions, dialogs). No registry serves
// Prism here, so only the members the client calls are written, from their callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Prism.Mvvm
{
    /// <summary>
    /// Base of the bindable view models: raises PropertyChanged when a value changes.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Prism.Commands
{
    /// <summary>
    /// A command that calls delegates: the action to run and the check whether it can run.
    /// </summary>
    public abstract class DelegateCommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);

        /// <summary>
        /// Raises the event on the caller's thread, whereas Prism posts it to the synchronization
        /// context captured when the command was created.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// A null canExecute here means the command can always run; Prism throws
        /// ArgumentNullException for a null delegate.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public override bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public override void Execute(object parameter) => _execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public override bool CanExecute(object parameter) => true;

        public override void Execute(object parameter) => _execute((T)parameter);
    }

    /// <summary>
    /// Runs every registered command; it can run when all of them can.
    /// </summary>
    public class CompositeCommand : ICommand
    {
        private readonly List<ICommand> _commands = new List<ICommand>();

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Unlike Prism, registering does not subscribe to the command's CanExecuteChanged, so a
        /// registered command's change is not raised again here, and a duplicate is added twice
        /// where Prism throws.
        /// </summary>
        public void RegisterCommand(ICommand command)
        {
            lock (_commands)
            {
                _commands.Add(command);
            }

            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UnregisterCommand(ICommand command)
        {
            lock (_commands)
            {
                _commands.Remove(command);
            }

            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            var commands = Snapshot();
            return commands.Length > 0 && commands.All(c => c.CanExecute(parameter));
        }

        public void Execute(object parameter)
        {
            foreach (var command in Snapshot())
            {
                command.Execute(parameter);
            }
        }

        private ICommand[] Snapshot()
        {
            lock (_commands)
            {
                return _commands.ToArray();
            }
        }
    }
}

namespace Prism.Events
{
    public abstract class EventBase
    {
    }

    /// <summary>
    /// An event with a payload. Handlers run on the publisher's thread, over a snapshot taken under
    /// a lock, so a handler may unsubscribe itself while it is called.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _handlers = new List<Action<TPayload>>();

        /// <summary>
        /// Keeps a strong reference to the handler and returns no token; Prism by default holds a
        /// weak reference, so there a handler with no other owner may be collected.
        /// </summary>
        public void Subscribe(Action<TPayload> action)
        {
            lock (_handlers)
            {
                _handlers.Add(action);
            }
        }

        public void Unsubscribe(Action<TPayload> action)
        {
            lock (_handlers)
            {
                _handlers.Remove(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.ToArray();
            }

            foreach (var handler in handlers)
            {
                handler(payload);
            }
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Keeps one event instance per event type.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    _events.Add(typeof(TEventType), existing);
                }

                return (TEventType)existing;
            }
        }
    }
}

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback);
    }

    public class NavigationResult
    {
        public NavigationResult(bool? result)
        {
            Result = result;
        }

        public bool? Result { get; }
    }

    public interface IRegion
    {
        object Context { get; set; }
    }

    public interface IRegionNavigationJournal
    {
        void GoBack();
    }

    public interface IRegionNavigationService
    {
        IRegionNavigationJournal Journal { get; }

        IRegion Region { get; }
    }

    /// <summary>
    /// Being a Dictionary, a repeated key throws on Add and a missing key throws on the indexer;
    /// Prism's NavigationParameters keeps duplicates and gives null for a missing key.
    /// </summary>
    public class NavigationParameters : Dictionary<string, object>
    {
    }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, NavigationParameters parameters)
        {
            NavigationService = navigationService;
            Parameters = parameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public NavigationParameters Parameters { get; }
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IConfirmNavigationRequest : INavigationAware
    {
        void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);
    }
}

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None,
        OK,
        Cancel
    }

    public interface IDialogParameters
    {
        IEnumerable<string> Keys { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>
    /// Named values handed to a dialog and back; a value of another type than asked for reads as
    /// missing.
    /// </summary>
    public class DialogParameters : IDialogParameters, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public IEnumerable<string> Keys => _entries.Select(e => e.Key);

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => _entries.Any(e => e.Key == key);

        public T GetValue<T>(string key) => TryGetValue(key, out T value) ? value : default;

        /// <summary>
        /// Prism converts a value of another type where it can and treats a null value as found,
        /// giving default.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            foreach (var entry in _entries.Where(e => e.Key == key && e.Value is T))
            {
                value = (T)entry.Value;
                return true;
            }

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IDialogResult
    {
        IDialogParameters Parameters { get; }

        ButtonResult Result { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result, IDialogParameters parameters = null)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public IDialogParameters Parameters { get; }

        public ButtonResult Result { get; }
    }

    public interface IDialogService
    {
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }
}
