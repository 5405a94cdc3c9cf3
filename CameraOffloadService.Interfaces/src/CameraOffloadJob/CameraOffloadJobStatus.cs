namespace CameraOffloadService.Interfaces.CameraOffloadJob
{
    /// <summary>
    /// Enumerates the camera offload job statuses
    /// </summary>
    public enum CameraOffloadJobStatus
    {
        /// <summary>
        /// Unspecified status
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Camera offload job has been scheduled for offloading
        /// </summary>
        Scheduled,
        /// <summary>
        /// Camera offload job is currently offloading
        /// </summary>
        Running,
        /// <summary>
        /// Camera offload job has finished
        /// </summary>
        Completed,
        /// <summary>
        /// Camera offload job has failed
        /// </summary>
        Failed,
        /// <summary>
        /// Camera offload job is stale. When the acquisition run becomes stale all unfinished camera offload jobs will reflect such stale status
        /// </summary>
        Stale,
        /// <summary>
        /// Camera offload job is registering at the target DMP
        /// </summary>
        Registering
    }
}
