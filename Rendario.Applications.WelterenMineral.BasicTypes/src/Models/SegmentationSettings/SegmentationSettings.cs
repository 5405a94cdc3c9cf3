using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.SegmentationSettings
{
    /// <summary>
    /// The particle segmentation settings a tile set was acquired with: the sample segmentation settings as XML
    /// and the name of the particle splitter algorithm.
    /// </summary>
    [Table("AcquisitionSegmentationSettings")]
    public class SegmentationSettings
    {
        public virtual Guid Id { get; set; }

        public virtual Guid TileSet_Id { get; set; }

        public virtual string SegmentationSettingsXmlString { get; set; }

        public virtual string ParticleSplitAlgorithm { get; set; }
    }
}
