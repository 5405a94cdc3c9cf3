using System.Collections.Generic;

namespace CameraOffloadService.Interfaces.MetadataJob
{
    /// <summary>
    /// Metadata parameters
    /// </summary>
    public sealed class MetadataJobParameters
    {
        /// <summary>
        /// Gets or sets the target entity type
        /// </summary>
        public EntityType EntityType { get; set; }

        /// <summary>
        /// Gets or sets the target entity id
        /// </summary>
        public string EntityId { get; set; }

        /// <summary>
        /// Gets or sets the target entity metadata
        /// </summary>
        public IList<PropertyValue> Metadata { get; set; }
        /// <summary>
        /// Gets or sets the DMP access token to use accessing the DMP
        /// </summary>
        public string DMPAccessToken { get; set; }
    }
}
