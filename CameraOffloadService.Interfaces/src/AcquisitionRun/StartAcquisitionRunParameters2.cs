namespace CameraOffloadService.Interfaces.AcquisitionRun
{
    /// <summary>
    /// Start acquisition run parameters version #2, which includes the DMP refresh token to use for updating the DMP access token
    /// </summary>
    public sealed class StartAcquisitionRunParameters2 : StartAcquisitionRunParameters
    {
        /// <summary>
        /// Gets or sets the DMP refresh token
        /// </summary>
        public string DMPRefreshToken { get; set; }
    }
}
