using System;

namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Keep alive message
    /// </summary>
    public sealed class KeepAliveMessage
    {
        /// <summary>
        /// Gets or sets the utc timestamp for the last message sent
        /// </summary>
        public DateTime SendTimestampInUtc { get; set; }

        /// <summary>
        /// Gets or sets the updated DMP access token to use accessing the DMP
        /// </summary>
        public string DMPAccessToken { get; set; }

        /// <summary>
        /// Gets or sets the utc timestamp when the keep alive message was received by the Camera Offload Service
        /// </summary>
        public DateTime ReceivedTimestampInUtc { get; set; }
    }
}
