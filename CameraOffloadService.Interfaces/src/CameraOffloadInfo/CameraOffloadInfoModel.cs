using System;
using System.Collections.Generic;

namespace CameraOffloadService.Interfaces.CameraOffloadInfo
{
    /// <summary>
    /// Camera offload service's information
    /// </summary>
    public sealed class CameraOffloadInfoModel
    {
        /// <summary>
        /// Gets or sets the up time
        /// </summary>
        public TimeSpan UpTime { get; set; }
        /// <summary>
        /// Gets or sets the root storage path
        /// </summary>
        public string RootStoragePath { get; set; }
        /// <summary>
        /// Gets or sets the available storage space in bytes
        /// </summary>
        public ulong AvailableStorageSpaceInBytes { get; set; }
        /// <summary>
        /// Gets or sets the version info
        /// </summary>
        public IReadOnlyDictionary<string, string> Versions { get; set; } = new Dictionary<string, string>();
    }
}
