/*
 * Row type for the MineralParticleLiberation result set, keyed by tile set, particle and mineral.
 * Each row carries the mineral name, liberation measured by area and by perimeter, each with a
 * cumulative companion, and a minimum particle area and weight.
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
    [Table("MineralParticleLiberation")]
    public class MineralParticleLiberation
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public MineralParticleLiberation()
        {
        }


        /// <summary>
        /// The ten arguments map one-to-one onto properties in declaration order and are stored
        /// without checks, so swapping two of the doubles still compiles and is not caught.
        /// </summary>
        public MineralParticleLiberation(Guid tileSetId,
            Guid particleId,
            Guid mineralId,
            string mineralName,
            double liberationArea,
            double liberationAreaCumulative,
            double liberationPerimeter,
            double liberationPerimeterCumulative,
            double minParticleArea,
            double minParticleWeight)
        {
            this.TileSetId = tileSetId;
            this.ParticleId = particleId;
            this.MineralId = mineralId;
            this.MineralName = mineralName;
            this.LiberationArea = liberationArea;
            this.LiberationAreaCumulative = liberationAreaCumulative;
            this.LiberationPerimeter = liberationPerimeter;
            this.LiberationPerimeterCumulative = liberationPerimeterCumulative;
            this.MinParticleArea = minParticleArea;
            this.MinParticleWeight = minParticleWeight;
        }

        /// <summary>
        /// TileSetId, ParticleId and MineralId form the composite key in this order.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public virtual Guid TileSetId { get; private set; }

        [Column(Order = 1)]
        [Key]
        public virtual Guid ParticleId { get; private set; }

        [Key]
        [Column(Order = 2)]
        public virtual Guid MineralId { get; private set; }

        /// <summary>
        /// Unlike the other properties, MineralName has a public setter, so callers can change the
        /// name on an existing row after construction.
        /// </summary>
        public virtual string MineralName { get; set; }

        public virtual double LiberationArea { get; private set; }

        public virtual double LiberationAreaCumulative { get; private set; }

        public virtual double LiberationPerimeter { get; private set; }

        public virtual double LiberationPerimeterCumulative { get; private set; }

        public virtual double MinParticleArea { get; private set; }
        
        public virtual double MinParticleWeight { get; private set; }
    }
}
