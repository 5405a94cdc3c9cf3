namespace CameraOffloadService.Interfaces.AcquisitionRun
{
    /// <summary>
    /// Enumerates acquisition run statuses
    /// </summary>
    public enum AcquisitionRunStatus
    {
        /// <summary>
        /// Unspecified acquisition run status
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Acquisition run has started but not yet finished
        /// </summary>
        Started,
        /// <summary>
        /// Acquisition run is stopping
        /// </summary>
        Stopping,
        /// <summary>
        /// Acquisition run has stopped
        /// </summary>
        Stopped,
        /// <summary>
        /// Acquisition run is stale (keep alive messages stopped coming in within the inactivity permitted timeout)
        /// </summary>
        Stale
    }
}
