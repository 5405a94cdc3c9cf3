/*
 * JSON shape of a file registration sent in a request body, with Json.NET enforcing which fields
 * are required.
 */
using Newtonsoft.Json;
using System;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public class IncomingFilesPayload
    {
        /// <summary>
        /// Required.Always makes deserialization throw when this property is absent or null; Path
        /// and File may be left out.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Authorization { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string JobId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Extension { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string Path { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string File { get; set; }

        /// <summary>
        /// Writes one tab-indented line per field for logging, with nulls shown as empty; File is
        /// left out.
        /// </summary>
        public override string ToString()
        {
            return $@"	Authorization = {Authorization ?? string.Empty}{Environment.NewLine}	JobId = {JobId ?? string.Empty}{Environment.NewLine}	Extension = {Extension ?? string.Empty}{Environment.NewLine}	Name = {Name ?? string.Empty}{Environment.NewLine}	Path = {Path ?? string.Empty}";
        }
    }
}
