/*
 * Data shapes for a web service's JSON: training progress, metadata and evaluation scores per data
 * set, and data entries whose images travel as Base64 text. Newtonsoft.Json maps each JsonProperty
 * to its snake_case key. Members without one, as in ProgressData, use their own property names as
 * keys.
 */
using System.Collections.Generic;
using System.Drawing;
using MLWS.Interfaces;
using Newtonsoft.Json;

namespace MLWS.Models
{
    /// <summary>
    /// Training status as IWebService.GetTrainingStatus returns it.
    /// </summary>
    public class ProgressData
    {
        public List<ProgressItem> ProgressList { get; set; }

        public List<string> StatusMessages { get; set; }
    }

    public class ProgressItem
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "completeness")]
        public float Completeness { get; set; }

        [JsonProperty(PropertyName = "eta")]
        public float ETA { get; set; }
    }

    public class MetaDataItem
    {
        [JsonProperty(PropertyName = "data_name")]
        public string DataName { get; set; }
    }

    public class EvalDnnItem
    {
        [JsonProperty(PropertyName = "data_name")]
        public string DataName { get; set; }

        [JsonProperty(PropertyName = "score")]
        public float Score { get; set; }
    }

    /// <summary>
    /// One data set entry. GetData fills the images; get-all-data sends the Base64 fields.
    /// </summary>
    public class DataItem
    {
        [JsonProperty(PropertyName = "image")]
        public string ImageBase64 { get; set; }

        [JsonProperty(PropertyName = "segmentation_image")]
        public string SegmentationImageBase64 { get; set; }

        [JsonProperty(PropertyName = "keypoint_image")]
        public string KeyPointImageBase64 { get; set; }

        /// <summary>
        /// JsonIgnore keeps the decoded images out of reading and writing. Only the Base64 strings
        /// above cross the wire, so after deserialization these three stay null until other code
        /// fills them.
        /// </summary>
        [JsonIgnore]
        public Image Image { get; set; }

        [JsonIgnore]
        public Image SegmentationImage { get; set; }

        [JsonIgnore]
        public Image KeyPointImage { get; set; }

        [JsonProperty(PropertyName = "user_tag")]
        public string UserTag { get; set; }
    }

    /// <summary>
    /// Response shape of get-all-data.
    /// </summary>
    public class DataList : IData
    {
        /// <summary>
        /// The entries come under the key data, and Error and ErrorMessage come under error and
        /// message. A key missing from the response leaves its property null.
        /// </summary>
        [JsonProperty(PropertyName = "data")]
        public List<DataItem> ImageList { get; set; }

        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string ErrorMessage { get; set; }
    }
}
