using System;
using System.Diagnostics;
using System.Threading;

namespace Core.Shared.Utilities.Interfaces.Dispatcher
{
    /// <summary>
    /// Represents a unit of work queued on a dispatcher.
    /// </summary>
    public abstract class DispatcherItem
    {
        public DispatcherPriority Priority { get; }

        /// <summary>
        /// Gets the message describing the context of this invocation.
        /// </summary>
        public string Context { get; }

        /// <summary>
        /// Gets a value indicating whether the caller does not wait for this item.
        /// </summary>
        public bool IsPost { get; }

        /// <summary>
        /// Gets the event set once the item has run; null when nobody waits.
        /// </summary>
        public ManualResetEventSlim InvokedEvent { get; }

        /// <summary>
        /// Gets the exception the item threw, or null.
        /// </summary>
        public Exception Exception { get; private set; }

        protected DispatcherItem(DispatcherPriority priority, string context, bool isPost, ManualResetEventSlim invokedEvent)
        {
            Priority = priority;
            Context = context;
            IsPost = isPost;
            InvokedEvent = invokedEvent;
        }

        /// <summary>
        /// Runs the item. Its exception is kept for the waiting caller; a posted item has no caller
        /// waiting, so its exception is only traced.
        /// </summary>
        public void Invoke()
        {
            try
            {
                InvokeConcrete();
            }
            catch (Exception ex)
            {
                Exception = ex;
                if (IsPost)
                {
                    Trace.TraceError($"Posted dispatcher item {this} ({Context}) failed: {ex}");
                }
            }
            finally
            {
                InvokedEvent?.Set();
            }
        }

        protected abstract void InvokeConcrete();
    }
}
