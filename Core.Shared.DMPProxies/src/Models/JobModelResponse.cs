namespace Core.Shared.DMPProxies.Models
{
    using System;
    using global::Newtonsoft.Json;
    
    /// <summary>
    /// Copy of the JobModelResponse of the back end.
    /// Back end: DMP.Core/DMP.Context/Dtos/Jobs/JobModelResponse.cs
    /// </summary>
    public class JobModelResponse
    {
        /// <summary>
        /// Required.Always makes Json.NET throw on deserialization when this member is absent from
        /// the response, here and on every member marked the same way.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Optional because the job can be not (yet) started.
        /// </summary>
        public DateTime? UpdateDate { get; set; }

        /// <summary>
        /// Optional because the job can be not (yet) ended.
        /// </summary>
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// The id of the Aurora entity as int.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int EntityId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public EntityTypes EntityType { get; set; }

        /// <summary>
        /// The job id as string (for instance "ec0e2b82-a3b0-4a12-ed9a-d5cfac47c1d5" or "1001").
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty(Required = Required.Always)]
        public JobStatus Status { get; set; }

        /// <summary>
        /// Different job types.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public JobTypes Type { get; set; }

        /// <summary>
        /// Overridden to be able to display the contents for debug purposes.
        /// </summary>
        public override string ToString() => "\tCreationDate = " + this.CreationDate.ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine +
                                             "\tUpdateDate = " + this.UpdateDate.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine +
                                             "\tEndDate = " + this.EndDate.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine +
                                             $"\tEntityId = {this.EntityId}{Environment.NewLine}" +
                                             "\tEntityType = " + this.EntityType + Environment.NewLine +
                                             "\tId = " + (this.Id ?? string.Empty) + Environment.NewLine +
                                             "\tStatus = " + this.Status + Environment.NewLine +
                                             "\tType = " + this.Type;
    }
}
