// Stand-in for the host library Maps.Plugins.ViewModels (Maps): the view-model base class, its commands and the
// event aggregator the plug-ins' view models use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Maps.Plugins.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A command that runs an action, enabled while its predicate (if any) allows.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A named command.</summary>
    public class Command : RelayCommand
    {
        private Command(string name, Action<object> execute, Func<object, bool> canExecute) : base(execute, canExecute)
        {
            Name = name;
        }

        public string Name { get; }

        public static Command CreateCommand(string name, Action<object> execute, Func<object, bool> canExecute = null)
        {
            return new Command(name, execute, canExecute);
        }
    }
}

namespace Maps.Plugins.ViewModels.Messaging
{
    /// <summary>A subscriber to messages of type T.</summary>
    public interface IHandle<in T>
    {
        void Handle(T message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        /// <summary>Hands the message to every subscriber that handles its type, before returning.</summary>
        void PublishOnCurrentThread(object message);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<object> subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            subscribers.Add(subscriber);
        }

        public void PublishOnCurrentThread(object message)
        {
            foreach (var subscriber in subscribers.ToList())
            {
                foreach (var handler in subscriber.GetType().GetInterfaces()
                             .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandle<>)
                                         && i.GetGenericArguments()[0].IsInstanceOfType(message)))
                {
                    handler.GetMethod("Handle").Invoke(subscriber, new[] { message });
                }
            }
        }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    using Maps.Plugins.ViewModels;

    /// <summary>The view model of a dialog window; the dialog service calls Close when the window closes.</summary>
    public class WindowViewModelBase : ViewModelBase
    {
        private string title;

        public string Title
        {
            get => title;
            set { title = value; OnPropertyChanged(nameof(Title)); }
        }

        public virtual bool IsModal { get; set; }

        public event EventHandler Closing;

        public void Close()
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }
    }
}
