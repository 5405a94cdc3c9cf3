namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// Recordset result produced from some stored procs
    /// in the tiled data reader.
    /// </summary>
    [Table("ElementalParticleAssay")]
    public class ElementalParticleAssay
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ElementalParticleAssay()
        {
        }


        /// <summary>
        /// Keyed by tile set, particle and atomic number, which allows one weight per element per
        /// particle.
        /// </summary>
        public ElementalParticleAssay(Guid tileSetId,
            Guid particleId,
            int atomicNumber,
            double elementParticleWeight)
        {
            this.TileSetId = tileSetId;
            this.ParticleId = particleId;
            this.AtomicNumber = atomicNumber;
            this.ElementParticleWeight = elementParticleWeight;
        }

        [Column(Order = 0)]
        [Key]
        public virtual Guid TileSetId { get; private set; }

        [Key]
        [Column(Order = 1)]
        public virtual Guid ParticleId { get; private set; }

        [Key]
        [Column(Order = 2)]
        public virtual int AtomicNumber { get; private set; }

        /// <summary>
        /// The weight (measured in grams) that
        /// the particle contributes to the total mass
        /// of the element measured at <see cref="AtomicNumber" />
        /// </summary>
        public virtual double ElementParticleWeight { get; private set; }
    }
}
