/*
 * Defines the request shapes for training and project calls, serialized with Newtonsoft.Json under
 * the snake_case names in their JsonProperty attributes. A Training body nests its samples and an
 * ApplyParams object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MLWS.Models
{
    /// <summary>
    /// Body of the training calls: the project, its class and the data set to upload.
    /// </summary>
    public class Training
    {
        [JsonProperty(PropertyName = "project_name")]
        public string ProjectName { get; set; }

        [JsonProperty(PropertyName = "class_name")]
        public string ClassName { get; set; }

        [JsonProperty(PropertyName = "data_set")]
        public List<DataSetItem> DataSetList { get; set; }

        [JsonProperty(PropertyName = "apply_params")]
        public ApplyParams DataApplyParams { get; set; }
    }

    /// <summary>
    /// One training sample: the three files on disk and, once read, their Base64 TIFF encoding.
    /// </summary>
    public class DataSetItem
    {
        [JsonProperty(PropertyName = "data_name")]
        public string DataName { get; set; }

        /// <summary>
        /// The three file-name properties are left out of the JSON, so only the name and the three
        /// image strings of a sample are sent.
        /// </summary>
        [JsonIgnore]
        public string ImageFileName { get; set; }

        [JsonIgnore]
        public string SegmentationFileName { get; set; }

        [JsonIgnore]
        public string KeypointFileName { get; set; }

        [JsonProperty(PropertyName = "image")]
        public string Image { get; set; }

        [JsonProperty(PropertyName = "segmentation_image")]
        public string Segmentation { get; set; }

        [JsonProperty(PropertyName = "keypoint_image")]
        public string Keypoint { get; set; }
    }

    public class ApplyParams
    {
        /// <summary>
        /// This repeats a project name one level down, also under the key project_name,
        /// independently of Training.ProjectName.
        /// </summary>
        [JsonProperty(PropertyName = "project_name")]
        public string ProjectName { get; set; }
    }

    public class ProjectDetails
    {
        [JsonProperty(PropertyName = "project_name")]
        public string ProjectName { get; set; }

        [JsonProperty(PropertyName = "class_name")]
        public string ClassName { get; set; }

        [JsonProperty(PropertyName = "data_name")]
        public string DataName { get; set; }

        /// <summary>
        /// The wire names come from PropertyName, so renaming the C# properties leaves the JSON
        /// unchanged, while editing resize_x or resize_y changes it.
        /// </summary>
        [JsonProperty(PropertyName = "resize_x")]
        public int DesiredSizeX { get; set; }

        [JsonProperty(PropertyName = "resize_y")]
        public int DesiredSizeY { get; set; }
    }
}
