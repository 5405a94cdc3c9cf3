using System;
using Core.Shared.Utilities.Interfaces.Dispatcher;

namespace Core.Shared.Utilities.Interfaces.Tasks
{
    /// <summary>
    /// A timer that runs its action on a dispatcher.
    /// </summary>
    public interface ITimer : IDisposable
    {
        TimeSpan Interval { get; }

        bool IsStarted { get; }

        DateTime LastTickAtInUTC { get; set; }

        IDispatcher Dispatcher { get; }

        DispatcherPriority Priority { get; }

        string Name { get; }

        void Start(Action action, TimeSpan interval);

        void Stop();
    }
}
