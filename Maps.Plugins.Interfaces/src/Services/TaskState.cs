/*
 * Lists the states of a processing task, which ITaskInfo.State and StateChanged report; the two
 * Finished values tell failure from success.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public enum TaskState
    {
        Created,
        Queued,
        Running,
        FinishedFailed,
        FinishedSuccessful,
        Aborted,
        Unknown
    }
}
