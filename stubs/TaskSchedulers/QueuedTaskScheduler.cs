// Stand-in for QueuedTaskScheduler of ParallelExtensionsExtras (System.Threading.Tasks.Schedulers),
// which no registry serves: a task scheduler that runs its queued tasks on its own fixed set of
// threads (named, at the given priority), in the order they were queued.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace System.Threading.Tasks.Schedulers
{
    public sealed class QueuedTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        private readonly List<Thread> _threads;
        private readonly int _concurrencyLevel;

        public QueuedTaskScheduler(int threadCount, string threadName = "", bool useForegroundThreads = false,
            ThreadPriority priority = ThreadPriority.Normal)
        {
            if (threadCount < 1) throw new ArgumentOutOfRangeException(nameof(threadCount));
            _concurrencyLevel = threadCount;
            _threads = Enumerable.Range(0, threadCount).Select(i =>
            {
                var thread = new Thread(Run)
                {
                    Priority = priority,
                    IsBackground = !useForegroundThreads,
                    Name = threadName + " (" + i + ")"
                };
                thread.Start();
                return thread;
            }).ToList();
        }

        public override int MaximumConcurrencyLevel => _concurrencyLevel;

        private void Run()
        {
            foreach (var task in _tasks.GetConsumingEnumerable())
            {
                TryExecuteTask(task);
            }
        }

        protected override void QueueTask(Task task) => _tasks.Add(task);

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return _threads.Contains(Thread.CurrentThread) && TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks.ToArray();

        /// <summary>
        /// Lets the queued tasks finish, then ends the threads.
        /// </summary>
        public void Dispose()
        {
            _tasks.CompleteAdding();
            foreach (var thread in _threads.Where(t => t != Thread.CurrentThread))
            {
                thread.Join();
            }
        }
    }
}
