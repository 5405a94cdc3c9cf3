namespace CameraOffloadService.Interfaces.AcquisitionRun
{
    /// <summary>
    /// Start acquisition run parameters
    /// </summary>
    public class StartAcquisitionRunParameters
    {
        /// <summary>
        /// Gets or sets the service provider id
        /// </summary>
        public string ProviderId { get; set; }
        /// <summary>
        /// Gets or sets the INSTRUMENT/AUTOLOADER_SESSION value
        /// </summary>
        public string SessionId { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if the Camera Offload Service should start a job at the target DMP for the session id
        /// </summary>
        public bool StartJobAtDMP { get; set; }
        /// <summary>
        /// Gets or sets the target DMP identifier
        /// </summary>
        public string DMPDatasetId { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if the DMP should monitor quality for the acquired data
        /// </summary>
        public bool DMPEnableQualityMonitoring { get; set; }
        /// <summary>
        /// Gets or sets the DMP access token to use accessing the DMP
        /// </summary>
        public string DMPAccessToken { get; set; }
        /// <summary>
        /// Gets or sets the assigned acquisition run id (optional returned from service)
        /// </summary>
        public string AcquisitionRunId { get; set; }
    }
}
