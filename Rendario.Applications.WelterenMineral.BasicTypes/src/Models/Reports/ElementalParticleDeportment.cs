/*
 * Links a grain to the mineral it is assigned, within a particle of a tile set; the row carries
 * nothing beyond its four ids.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// Recordset result produced from some stored procs
    /// in the tiled data reader.
    /// </summary>
    [Table("ElementalParticleDeportment")]
    public class ElementalParticleDeportment
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ElementalParticleDeportment()
        {
        }


        /// <summary>
        /// Each Guid is stored as given, and Guid.Empty is accepted.
        /// </summary>
        public ElementalParticleDeportment(Guid tileSetId, Guid particleId, Guid grainId, Guid mineralId)
        {
            this.TileSetId = tileSetId;
            this.ParticleId = particleId;
            this.GrainId = grainId;
            this.MineralId = mineralId;
        }


        /// <summary>
        /// All four properties form the composite key in the order TileSetId, ParticleId, GrainId,
        /// MineralId, so the same grain can appear once for each mineral.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public virtual Guid TileSetId { get; private set; }

        [Column(Order = 1)]
        [Key]
        public virtual Guid ParticleId { get; private set; }

        [Key]
        [Column(Order = 2)]
        public virtual Guid GrainId { get; private set; }

        [Key]
        [Column(Order = 3)]
        public virtual Guid MineralId { get; private set; }
    }
}
