/*
 * Maps one row of ParticleMineralProperty: area and perimeter liberation values, plain and
 * cumulative, for one particle and one compositional range. The public constructor generates its
 * own key and stores only the ids of the particle and the range. The protected empty constructor
 * is for the mapping layer. The liberation setters are internal, so code in the same assembly can
 * change those four values after construction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ParticleMineralProperty")]
    public class ParticleMineralProperty
    {
        public ParticleMineralProperty(Particle particle, CompositionalRange compositionalRange, double liberationArea, double liberationAreaCumulative, double liberationPerimeter, double liberationPerimeterCumulative)
            : this()
        {
            // If any one of the four values is NaN, all four are set to zero, not just the bad
            // one. For example, area 0.4 with a NaN perimeter stores 0 for the area as well.
            if (double.IsNaN(liberationArea) ||
                double.IsNaN(liberationAreaCumulative) ||
                double.IsNaN(liberationPerimeter) ||
                double.IsNaN(liberationPerimeterCumulative))
            {
                liberationArea = 0;
                liberationAreaCumulative = 0;
                liberationPerimeter = 0;
                liberationPerimeterCumulative = 0;
            }

            Id = DatabaseGuidFactory.NextSequentialGuid();
            // Only the Ids of particle and compositionalRange are read, so neither may be null.
            ParticleId = particle.Id;
            CompositionalRangeId = compositionalRange.Id;
            LiberationArea = liberationArea;
            LiberationAreaCumulative = liberationAreaCumulative;
            LiberationPerimeter = liberationPerimeter;
            LiberationPerimeterCumulative = liberationPerimeterCumulative;
        }

        protected ParticleMineralProperty()
        {
        }

        /// <summary>
        /// A new guid.
        /// </summary>
        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid ParticleId { get; protected set; }

        public virtual Guid CompositionalRangeId { get; protected set; }

        public virtual double LiberationArea { get; internal set; }

        public virtual double LiberationAreaCumulative { get; internal set; }

        public virtual double LiberationPerimeter { get; internal set; }

        public virtual double LiberationPerimeterCumulative { get; internal set; }
    }
}
