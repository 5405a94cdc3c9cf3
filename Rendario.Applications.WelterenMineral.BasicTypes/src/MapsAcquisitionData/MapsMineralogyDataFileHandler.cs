/*
 * Saves and loads MapsMineralogyData as indented XML through DataContractSerializer. Read checks
 * that the file exists first and throws FileNotFoundException if it does not. Write creates the
 * file, or truncates it if it already exists.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Xml;

    public class MapsMineralogyDataFileHandler : IMapsMineralogyDataFileHandler
    {
        public MapsMineralogyData Read(string file)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException($"Could not find maps minearlogy data file at : {file}");
            }

            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var xmlSerializer = new DataContractSerializer(typeof(MapsMineralogyData));
                // The reader uses default XmlDictionaryReaderQuotas, so the XML it accepts is held
                // to those default size limits.
                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas()))
                {
                    return (MapsMineralogyData)xmlSerializer.ReadObject(reader);
                }
            }
        }

        public void Write(string file, MapsMineralogyData data)
        {
            using (var stream = new FileStream(file, FileMode.Create))
            {
                var xmlSerializer = new DataContractSerializer(typeof(MapsMineralogyData));

                // The writer is disposed inside the stream's using block, so the XML is flushed
                // before the file is closed.
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings() { Indent = true }))
                {
                    xmlSerializer.WriteObject(writer, data);
                }
            }
        }
    }
}
