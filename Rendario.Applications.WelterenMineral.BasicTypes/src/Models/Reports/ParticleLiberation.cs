/*
 * Row type for the ParticleLiberation result set: for each tile set, particle and mineral it
 * carries the mineral name, liberation by area and by perimeter with a cumulative version of each,
 * and the particle's area, weight and count. It has the same shape as MineralParticleLiberation,
 * but holds particle area and weight in place of minimums and adds a count.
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
    [Table("ParticleLiberation")]
    public class ParticleLiberation
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ParticleLiberation()
        {
        }


        /// <summary>
        /// The eleven arguments are copied straight into properties in declaration order; because
        /// most are doubles, argument order is the only thing keeping them from being mixed up.
        /// </summary>
        public ParticleLiberation(Guid tileSetId,
            Guid particleId,
            Guid mineralId,
            string mineralName,
            double liberationArea,
            double liberationAreaCumulative,
            double liberationPerimeter,
            double liberationPerimeterCumulative,
            double particleArea,
            double particleWeight,
            double particleCount)
        {
            this.TileSetId = tileSetId;
            this.ParticleId = particleId;
            this.MineralId = mineralId;
            this.MineralName = mineralName;
            this.LiberationArea = liberationArea;
            this.LiberationAreaCumulative = liberationAreaCumulative;
            this.LiberationPerimeter = liberationPerimeter;
            this.LiberationPerimeterCumulative = liberationPerimeterCumulative;
            this.ParticleArea = particleArea;
            this.ParticleWeight = particleWeight;
            this.ParticleCount = particleCount;
        }

        /// <summary>
        /// Composite key of tile set, particle and mineral, in that column order.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public virtual Guid TileSetId { get; private set; }

        [Key]
        [Column(Order = 1)]
        public virtual Guid ParticleId { get; private set; }

        [Column(Order = 2)]
        [Key]
        public virtual Guid MineralId { get; private set; }

        public virtual string MineralName { get; private set; }

        public virtual double LiberationArea { get; private set; }

        public virtual double LiberationAreaCumulative { get; private set; }

        public virtual double LiberationPerimeter { get; private set; }

        public virtual double LiberationPerimeterCumulative { get; private set; }

        public virtual double ParticleArea { get; private set; }

        public virtual double ParticleWeight { get; private set; }

        /// <summary>
        /// ParticleCount is typed double rather than an integer, so fractional values from the
        /// result set are kept.
        /// </summary>
        public virtual double ParticleCount { get; private set; }
    }
}
