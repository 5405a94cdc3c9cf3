using System.Collections.Generic;

namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Camera Offload Service's configuration
    /// </summary>
    public sealed class ConfigurationModel
    {
        /// <summary>
        /// Gets or sets the root storage path for camera offload jobs
        /// </summary>
        public string RootStoragePath { get; set; }
        /// <summary>
        /// Gets or sets the dictionary containing the URLs for DMPs (key: DMP name / value: DMP url)
        /// </summary>
        public IReadOnlyDictionary<string, string> DMPUrls { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Gets or sets a flag indicating if the configuration was recreated
        /// </summary>
        public bool ConfigRecreated { get; set; }
        /// <summary>
        /// Gets or sets the configuration recreation reason
        /// </summary>
        public string ConfigRecreationReason { get; set; }
    }
}
