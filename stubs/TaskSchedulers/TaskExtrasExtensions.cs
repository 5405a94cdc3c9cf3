// Stand-in for TaskExtrasExtensions.IgnoreExceptions of ParallelExtensionsExtras, which no registry serves:
// observes a task's exception so it is never rethrown as unobserved; the task itself is returned unchanged.
namespace System.Threading.Tasks
{
    public static class TaskExtrasExtensions
    {
        public static Task IgnoreExceptions(this Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            return task;
        }
    }
}
