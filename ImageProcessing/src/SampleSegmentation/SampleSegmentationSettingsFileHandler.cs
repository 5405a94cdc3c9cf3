/*
 * Turns settings XML held in a string into SampleSegmentationSettings, using one XmlSerializer
 * shared by all instances.
 */
using System.IO;
using System.Xml.Serialization;

namespace ImageProcessing.SampleSegmentation
{
    /// <summary>
    /// Reads sample segmentation settings stored as XML.
    /// </summary>
    public interface ISampleSegmentationSettingsFileHandler
    {
        SampleSegmentationSettings ReadFromMemory(string xml);
    }

    public class SampleSegmentationSettingsFileHandler : ISampleSegmentationSettingsFileHandler
    {
        /// <summary>
        /// The serializer is built once per process, not per call.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SampleSegmentationSettings));

        public SampleSegmentationSettings ReadFromMemory(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // Malformed XML makes Deserialize throw InvalidOperationException.
                return (SampleSegmentationSettings)Serializer.Deserialize(reader);
            }
        }
    }
}
