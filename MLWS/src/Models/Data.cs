/*
 * One response model serves both inference and training replies. Json.NET fills the properties
 * whose keys appear in a reply and leaves the rest at their defaults (null, or zero for value
 * types), so a caller reads only the fields its endpoint returns. Pictures arrive as Base64
 * strings, and the matching Image properties carry no JsonProperty attribute.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Drawing;
using MLWS.Interfaces;

namespace MLWS.Models
{
    public class Data : IImageData
    {
        #region Infer
        [JsonProperty(PropertyName = "image")]
        public string ImageBase64 { get; set; }

        public Image Image { get; set; }


        [JsonProperty(PropertyName = "segmentation_image")]
        public string SegmentationImageBase64 { get; set; }

        public Image SegmentationImage { get; set; }


        [JsonProperty(PropertyName = "keypoint_image")]
        public string KeyPointImageBase64 { get; set; }

        public Image KeyPointImage { get; set; }


        [JsonProperty(PropertyName = "poses")]
        public List<PoseWithAza> Poses { get; set; }


        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }


        /// <summary>
        /// Numeric success flag bound to the capitalised key "Success", unlike the lower-case keys
        /// used elsewhere in this model.
        /// </summary>
        [JsonProperty(PropertyName = "Success")]
        public int Success { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string ErrorMessage { get; set; }


        /// <summary>
        /// These top-level values repeat the DeviceLineY and MaxFrequency fields that PoseWithAza
        /// also holds for each pose.
        /// </summary>
        [JsonProperty(PropertyName = "deviceline_y")]
        public float DevicelineY { get; set; }


        [JsonProperty(PropertyName = "max_frequency")]
        public float MaxFrequency { get; set; }
        #endregion

        #region Train

        [JsonProperty(PropertyName = "appended_data")]
        public List<string> AppendedData { get; set; }

        [JsonProperty(PropertyName = "uploaded_data")]
        public List<string> UploadedData { get; set; }

        [JsonProperty(PropertyName = "updated_data")]
        public List<string> UpdatedData { get; set; }

        [JsonProperty(PropertyName = "deleted_data")]
        public List<string> DeletedData { get; set; }

        /// <summary>
        /// Bound to the generic key "data", so the property name Images differs from its JSON key.
        /// </summary>
        [JsonProperty(PropertyName = "data")]
        public List<string> Images { get; set; }

        [JsonProperty(PropertyName = "meta_data")]
        public List<MetaDataItem> MetaDataList { get; set; }

        [JsonProperty(PropertyName = "evaluation_results")]
        public List<EvalDnnItem> EvalDnn { get; set; }

        [JsonProperty(PropertyName = "device_list")]
        public List<DeviceConfiguration> DeviceConfigurationList { get; set; }

        #endregion

        /// <summary>
        /// The training-status fields sit outside the Train region; is_done is an int, matching the
        /// int return of IWebService.IsTrainingDone.
        /// </summary>
        [JsonProperty(PropertyName = "is_done")]
        public int IsTrainingDone { get; set; }

        [JsonProperty(PropertyName = "messages")]
        public List<string> TrainingStatusMessages { get; set; }

        [JsonProperty(PropertyName = "progress")]
        public List<ProgressItem> TrainingProgressList { get; set; }

        [JsonProperty(PropertyName = "source_data")]
        public List<string> SourceData { get; set; }

        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "anchors")]
        public List<DeviceAnchors> DeviceAnchorsList { get; set; }

        [JsonProperty(PropertyName = "user_tag")]
        public string UserTag { get; set; }

        [JsonProperty(PropertyName = "logs")]
        public List<string> Logs { get; set; }
    }
}
