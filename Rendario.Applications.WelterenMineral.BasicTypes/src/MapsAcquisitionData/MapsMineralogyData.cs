/*
 * Data-contract record, written and read as XML, that names a tile set and the acquisition folder
 * holding its data.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class MapsMineralogyData
    {
        public static string FileExtension = ".MapsMinData";

        [DataMember]
        public string AcquisitionDataFolder { get; set; }

        [DataMember]
        public Guid TileSetId { get; set; }

        [DataMember]
        public string TileSetName { get; set; }
    }
}
