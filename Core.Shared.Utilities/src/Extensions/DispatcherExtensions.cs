using Core.Shared.Utilities.Interfaces.Dispatcher;
using System;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extensions for the <see cref="IDispatcher"/> interface.
    /// </summary>
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Invokes an action on the dispatcher using <see cref="Task{TResult}"/>.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="dispatcher">The dispatcher.</param>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        public static Task<TResult> PostAsync<TResult>(this IDispatcher dispatcher, Action<TaskCompletionSource<TResult>> action)
        {
            // The task completes only when the action sets a result, exception or cancellation on
            // the source. Exceptions thrown by the action do not reach the task.
            var taskCompletionSource = new TaskCompletionSource<TResult>();
            // Post only queues the work, so the returned task is normally still pending here.
            dispatcher.Post(() => { action(taskCompletionSource); }, DispatcherPriority.Normal, "");
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Invokes an action on the dispatcher using <see cref="Task{TResult}"/>.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="dispatcher">The dispatcher.</param>
        /// <param name="function">The function.</param>
        /// <param name="priority">The dispatcher priority.</param>
        /// <returns></returns>
        public static Task<TResult> PostAsync<TResult>(this IDispatcher dispatcher, Func<TResult> function, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var taskCompletionSource = new TaskCompletionSource<TResult>();
            dispatcher.Post(() =>
            {
                try
                {
                    // The function runs on the dispatcher. Its result or exception is moved into
                    // the task, so awaiting callers see it.
                    taskCompletionSource.SetResult(function());
                }
                catch (OperationCanceledException)
                {
                    // Cancellation gives a canceled task, not a faulted one. Awaiting it throws an
                    // OperationCanceledException.
                    taskCompletionSource.SetCanceled();
                }
                catch (Exception exception)
                {
                    taskCompletionSource.SetException(exception);
                }
            }, priority, "");
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Invokes an action on the dispatcher using <see cref="Task" />.
        /// </summary>
        /// <param name="dispatcher">The dispatcher.</param>
        /// <param name="action">The action.</param>
        /// <param name="priority">The dispatcher priority.</param>
        /// <returns></returns>
        public static Task PostAsync(this IDispatcher dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            // Wraps the action as a function so the overload above handles completion. The dummy
            // true is hidden behind the plain Task.
            return PostAsync(dispatcher, () =>
            {
                action();
                return true;
            }, priority);
        }
    }
}
