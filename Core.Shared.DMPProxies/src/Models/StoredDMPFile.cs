namespace Core.Shared.DMPProxies.Models
{
    using System;
    using Newtonsoft.Json;
    
    /// <summary>
    /// Copy of similar file in Service Registry.
    /// The api that answers the upload request.
    /// It is in a separate project to generalize it for other services.
    /// Back end: DMP.Core\ReportingService\Model.
    /// </summary>
    public class StoredDMPFile
    {
        /// <summary>
        /// The id of the JobModel.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Id { get; set; }

        /// <summary>
        /// The id of the Aurora File entity to which the file belongs.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int EntityId { get; set; }

        /// <summary>
        /// Same as Id.
        /// Duplicate in case this field would be removed in the documentation examples.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string JobId { get; set; }

        /// <summary>
        /// Same as Id.
        /// Duplicate in case this field would be removed in the documentation examples.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string StorageId { get; set; }

        /// <summary>
        /// Creation date of the file.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public DateTime CreationDate { get; set; }
    }
}
