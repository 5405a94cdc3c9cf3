/*
 * Plain settings objects that Newtonsoft.Json reads and writes as JSON, mapping each attributed
 * property to the snake_case key its JsonProperty names. FeatureThresholds and DeviceAnchors have
 * no attributes, so their keys are the property names themselves.
 */
using Newtonsoft.Json;

namespace MLWS.Models
{
    public class DeviceConfiguration
    {
        [JsonProperty(PropertyName = "device_name")]
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Maps the same device_name key as DeviceConfiguration, so one JSON object can fill either
    /// class.
    /// </summary>
    public class TrainingConfiguration
    {
        [JsonProperty(PropertyName = "device_name")]
        public string DeviceName { get; set; }
    }

    public class TrainedDeviceConfiguration
    {
        [JsonProperty(PropertyName = "project_name")]
        public string ProjectName { get; set; }
    }

    public class AZAConfiguration
    {
        [JsonProperty(PropertyName = "min_pixel_size")]
        public float MinPixelSize { get; set; }

        [JsonProperty(PropertyName = "max_pixel_size")]
        public float MaxPixelSize { get; set; }
    }

    public class ServerConfiguration
    {
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }

    public class FeatureThresholds
    {
        public float Confidence { get; set; }

        public float Overlap { get; set; }
    }

    public class DeviceAnchors
    {
        public int ID { get; set; }

        public float X { get; set; }

        public float Y { get; set; }
    }
}
