namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// Recordset result produced from some stored procs
    /// in the tiled data reader to obtain per-particle
    /// areas and weights.
    /// 
    /// This result set is similar to that returned by
    /// GetModalMinParticleAssemblyRecords2Cnmd only without
    /// all of the bells and whistles (min area and min weight)
    /// </summary>
    [Table("ParticleSize")]
    public class ParticleSize
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ParticleSize()
        {
        }


        /// <summary>
        /// Keyed by tile set and particle, giving one area and weight per particle.
        /// </summary>
        public ParticleSize(Guid tileSetId,
            Guid particleId,
            double areaMicronSq,
            double weight)
        {
            this.TileSetId = tileSetId;
            this.ParticleId = particleId;
            this.AreaMicronSq = areaMicronSq;
            this.Weight = weight;
        }

        [Column(Order = 0)]
        [Key]
        public virtual Guid TileSetId { get; private set; }

        [Key]
        [Column(Order = 1)]
        public virtual Guid ParticleId { get; private set; }

        public virtual double AreaMicronSq { get; private set; }

        public virtual double Weight { get; private set; }
    }
}
