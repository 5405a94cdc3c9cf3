using System;

namespace Core.Shared.Utilities.Interfaces.Dispatcher
{
    /// <summary>
    /// Runs work items one at a time on a thread of its own.
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// Queues the action and returns at once.
        /// </summary>
        void Post(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string context = null);

        /// <summary>
        /// Runs the action on the dispatcher thread and waits for it; its exception is rethrown here.
        /// </summary>
        void Invoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal);

        /// <summary>
        /// Runs the function on the dispatcher thread and returns its result.
        /// </summary>
        T Invoke<T>(Func<T> function, DispatcherPriority priority = DispatcherPriority.Normal);
    }
}
