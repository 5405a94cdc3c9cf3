/*
 * Carries per-grain size data from the GrainSize result set: each grain's area in square microns
 * and its weight, identified by tile set, particle, grain and mineral, along with the mineral's
 * name.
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
    [Table("GrainSize")]
    public class GrainSize
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public GrainSize()
        {
        }


        /// <summary>
        /// Stores each value unchanged; area and weight are not validated, so zero or negative
        /// values pass through.
        /// </summary>
        public GrainSize(Guid tileSetId, Guid particleId, Guid grainId, Guid mineralId,string mineralName, double areaMicronSq, double weight)
        {
            this.TileSetId = tileSetId;
            this.ParticleId = particleId;
            this.GrainId = grainId;
            this.MineralId = mineralId;
            this.MineralName = mineralName;
            AreaMicronSq = areaMicronSq;
            Weight = weight;
        }

        /// <summary>
        /// The four Guid properties form a composite key in this column order; MineralName, area
        /// and weight are plain columns.
        /// </summary>
        [Column(Order = 0)]
        [Key]
        public virtual Guid TileSetId { get; private set; }

        [Key]
        [Column(Order = 1)]
        public virtual Guid ParticleId { get; private set; }

        [Column(Order = 2)]
        [Key]
        public virtual Guid GrainId { get; private set; }

        [Key]
        [Column(Order = 3)]
        public virtual Guid MineralId { get; private set; }

        public virtual string MineralName { get; private set; }

        public virtual double AreaMicronSq { get; private set; }

        public virtual double Weight { get; private set; }
    }
}
