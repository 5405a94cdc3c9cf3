/*
 * Describes a processing job for one entity: its id, entity type, job type and optional
 * processors. ToString renders these fields as tab-indented lines for log output.
 */
using Core.Shared.Utilities.Extensions;
using Newtonsoft.Json;
using System;

namespace Core.Shared.DMPProxies.Models
{
    public class JobModel
    {
        /// <summary>
        /// With Required.Always, Newtonsoft throws during deserialization if the JSON lacks this
        /// property; the same holds for EntityType and Type.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int EntityId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public EntityTypes EntityType { get; set; }

        [JsonProperty(Required = Required.Always)]
        public JobTypes Type { get; set; }

        public ProcessingActions[] Processors { get; set; }

        public override string ToString() =>
            $"\tEntityId = {EntityId}{Environment.NewLine}" +
            $"\tEntityType = {EntityType}{Environment.NewLine}" +
            $"\tType = {Type}{Environment.NewLine}" +
            $"\tProcessors = {Processors.ToDelimitedString(", ")}";
	}
}
