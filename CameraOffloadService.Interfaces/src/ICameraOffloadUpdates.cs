namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Camera Offload Service
    /// </summary>
    public interface ICameraOffloadUpdates
    {
        /// <summary>
        /// Registers for receiving acquisition run events
        /// </summary>
        /// <returns>Unsubscribe cookie</returns>
        string SubscribeToAllAcquisitionRuns();
        /// <summary>
        /// Registers for receiving updates for a specific acquisition run
        /// </summary>
        /// <param name="acquisitionRunId">Acquisition run id</param>
        /// <returns>Unsubscribe cookie</returns>
        string SubscribeToAcquisitionRun(string acquisitionRunId);
        /// <summary>
        /// Registers for receiving camera offload job events
        /// </summary>
        /// <returns>Unsubscribe cookie</returns>
        string SubscribeToAllCameraOffloadJobs();
        /// <summary>
        /// Registers for receiving updates for a specific camera offload job
        /// </summary>
        /// <param name="cameraOffloadJobId">Camera offload job id</param>
        /// <returns>Unsubscribe cookie</returns>
        string SubscribeToCameraOffloadJob(string cameraOffloadJobId);
        /// <summary>
        /// Unsubscribes from previous subscription
        /// </summary>
        /// <param name="cookie">Unsubscribe cookie</param>
        void Unsubscribe(string cookie);
        /// <summary>
        /// Gets the list of events
        /// </summary>
        ICameraOffloadUpdatesEvents Events { get; }
    }
}
