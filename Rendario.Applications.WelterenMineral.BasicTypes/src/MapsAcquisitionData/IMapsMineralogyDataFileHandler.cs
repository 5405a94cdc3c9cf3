/*
 * Reads and writes MapsMineralogyData to and from a file path.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData
{
    public interface IMapsMineralogyDataFileHandler
    {
        MapsMineralogyData Read(string file);
        void Write(string file, MapsMineralogyData data);
    }
}
