using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Core.Shared.Utilities.Dispatcher
{
    /// <summary>
    /// Runs queued items one at a time, highest priority first, on a background thread of its own.
    /// Disposing lets the thread finish the items already queued and waits for it to end.
    /// </summary>
    public sealed class Dispatcher : DisposableObjectBase, IDispatcher
    {
        private readonly List<DispatcherItem> _queue = new List<DispatcherItem>();
        private bool _stopping;

        public string Id { get; }

        public string Name { get; }

        private Thread Thread { get; }

        public Dispatcher(string id, string name)
        {
            Id = id;
            Name = name;
            Thread = new Thread(Run) { IsBackground = true, Name = name };
            Thread.Start();
        }

        public void Post(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string context = null)
        {
            // After Dispose nothing runs a posted item, so it is dropped.
            Enqueue(new ActionDispatcherItem(action, priority, context, true));
        }

        public void Invoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            // Called on the dispatcher thread itself: run at once, waiting would deadlock.
            if (Thread.CurrentThread == Thread)
            {
                action();
                return;
            }

            using (var invokedEvent = new ManualResetEventSlim())
            {
                var item = new ActionDispatcherItem(action, priority, null, false, invokedEvent);
                if (!Enqueue(item))
                {
                    throw new ObjectDisposedException(Name);
                }

                invokedEvent.Wait();
                if (item.Exception != null)
                {
                    ExceptionDispatchInfo.Capture(item.Exception).Throw();
                }
            }
        }

        public T Invoke<T>(Func<T> function, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var result = default(T);
            Invoke(() => { result = function(); }, priority);
            return result;
        }

        private bool Enqueue(DispatcherItem item)
        {
            lock (_queue)
            {
                if (_stopping)
                {
                    return false;
                }

                // Behind every item of the same or a higher priority.
                var index = _queue.FindIndex(queued => queued.Priority < item.Priority);
                _queue.Insert(index < 0 ? _queue.Count : index, item);
                Monitor.Pulse(_queue);
                return true;
            }
        }

        private void Run()
        {
            while (true)
            {
                DispatcherItem item;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_stopping)
                    {
                        Monitor.Wait(_queue);
                    }

                    if (_queue.Count == 0)
                    {
                        return;
                    }

                    item = _queue[0];
                    _queue.RemoveAt(0);
                }

                item.Invoke();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                lock (_queue)
                {
                    _stopping = true;
                    Monitor.Pulse(_queue);
                }

                // The thread ends before the dispatcher is gone (a process exiting at once could stop it holding the queue's lock).
                if (Thread.CurrentThread != Thread)
                {
                    Thread.Join();
                }
            }

            base.Dispose(disposing);
        }
    }
}
