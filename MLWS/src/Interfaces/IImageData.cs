/*
 * Extends the error contract with two result images, segmentation and keypoint. Each is held both
 * as an Image object and as a Base64 string, and only the string is bound to a JSON key.
 */
using System.Drawing;
using Newtonsoft.Json;

namespace MLWS.Interfaces
{
    public interface IImageData : IData
    {
        Image SegmentationImage { get; set; }
        Image KeyPointImage { get; set; }

        [JsonProperty(PropertyName = "segmentation_image")]
        string SegmentationImageBase64 { get; set; }

        [JsonProperty(PropertyName = "keypoint_image")]
        string KeyPointImageBase64 { get; set; }
    }
}
