// Stand-in for the host libraries Rendario.Common.Metadata (an image's quantified metadata) and
// Maps.Common.Services.Metadata (reading it from an image): the metadata is XML kept in the image file
// (here: appended after the image data), read back with XmlSerializer.
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Rendario.Common.Metadata
{
    public class Acquisition
    {
        public DateTime? AcquisitionDatetime { get; set; }
    }

    public class StagePosition
    {
        public StagePosition()
        {
        }

        public StagePosition(double x, double y, double z, double rotation, double alphaTilt, double betaTilt)
        {
            X = x; Y = y; Z = z; Rotation = rotation; AlphaTilt = alphaTilt; BetaTilt = betaTilt;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Rotation { get; set; }
        public double AlphaTilt { get; set; }
        public double BetaTilt { get; set; }
    }

    public class MetadataQuantified
    {
        public Acquisition Acquisition { get; set; }
        public StagePosition StagePosition { get; set; }

        public string Serialize()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(MetadataQuantified)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}

namespace Maps.Common.Services.Metadata.Interfaces
{
    public interface IMetadataService
    {
        /// <summary>The metadata the image holds, or null when it holds none.</summary>
        T GetImageMetadata<T>(Stream imageStream) where T : class;
    }

    public class MetadataService : IMetadataService
    {
        public T GetImageMetadata<T>(Stream imageStream) where T : class
        {
            var memory = new MemoryStream();
            imageStream.CopyTo(memory);
            var text = Encoding.UTF8.GetString(memory.ToArray());
            var start = text.IndexOf("<" + typeof(T).Name, StringComparison.Ordinal);
            var endTag = "</" + typeof(T).Name + ">";
            var end = start < 0 ? -1 : text.IndexOf(endTag, start, StringComparison.Ordinal);
            if (end < 0)
            {
                return null;
            }

            using (var reader = new StringReader(text.Substring(start, end + endTag.Length - start)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
