/*
 * Scoped priority changes: each class saves the current priority in its constructor, sets a new
 * one and restores the saved one in Dispose, so the body of a using block runs at the new
 * priority.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils.Disposable
{
    public sealed class ThreadPriorityIdle : IDisposable
    {
        private readonly ThreadPriority _initialPriority;

        /// <summary>
        /// Thread.CurrentThread is read again in Dispose, so the object must be disposed on the
        /// thread that created it, or another thread's priority is changed instead.
        /// </summary>
        public ThreadPriorityIdle(ThreadPriority executionPriority = ThreadPriority.Lowest)
        {
            _initialPriority = Thread.CurrentThread.Priority;
            Thread.CurrentThread.Priority = executionPriority;
        }

        public void Dispose()
        {
            Thread.CurrentThread.Priority = _initialPriority;
        }
    }

    public sealed class ProcessPriorityIdle : IDisposable
    {
        private readonly ProcessPriorityClass _initialProcessPriority;
        private readonly ThreadPriority _initialThreadPriority;

        public ProcessPriorityIdle() : this(ProcessPriorityClass.Idle, ThreadPriority.Lowest)
        {
        }

        public ProcessPriorityIdle(ProcessPriorityClass processPriority, ThreadPriority threadPriority)
        {
            _initialProcessPriority = Process.GetCurrentProcess().PriorityClass;
            // Affects the whole process, not just this thread, until Dispose.
            Process.GetCurrentProcess().PriorityClass = processPriority;

            _initialThreadPriority = Thread.CurrentThread.Priority;
            Thread.CurrentThread.Priority = threadPriority;
        }

        public void Dispose()
        {
            Process.GetCurrentProcess().PriorityClass = _initialProcessPriority;
            Thread.CurrentThread.Priority = _initialThreadPriority;
        }
    }
}
