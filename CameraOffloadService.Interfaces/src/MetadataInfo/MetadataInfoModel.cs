using System;
using System.Collections.Generic;

namespace CameraOffloadService.Interfaces.MetadataInfo
{
    /// <summary>
    /// Metadata service's information
    /// </summary>
    public sealed class MetadataInfoModel
    {
        /// <summary>
        /// Gets or sets the metadata service up time
        /// </summary>
        public TimeSpan UpTime { get; set; }
        /// <summary>
        /// Gets or sets the versions to report
        /// </summary>
        public IReadOnlyDictionary<string, string> Versions { get; set; } = new Dictionary<string, string>();
    }
}
