using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// Holds aggregated/unpivoted data about a particular particle.
    /// </summary>
    [Table("ParticleCompositionProperty")]
    public class ParticleCompositionProperty : IParticleCompositionProperty
    {
        [Obsolete]
        protected ParticleCompositionProperty() {}

        /// <summary>
        /// Only particle.Id is read, so any IParticle with a valid Id works, including the
        /// placeholder used by ParticleWeightFactory; the Particle navigation stays unset.
        /// </summary>
        public ParticleCompositionProperty(IParticle particle, double areaMicronsSquare, double density, double weight)
        {
            Id = particle.Id;
            PixelArea = areaMicronsSquare;
            Density = density;
            Weight = weight;
        }

        /// <summary>
        /// Shares the particle's key, giving at most one composition row per particle.
        /// </summary>
        [Key, ForeignKey("Particle")]
        public virtual Guid Id { get; protected set; }

        public virtual Particle Particle { get; protected set; }
        
        public virtual double PixelArea { get; protected set; }
        
        public virtual double Density { get; protected set; }
        
        public virtual double Weight { get; protected set; }

        /// <summary>The largest distance across the particle's convex hull, in microns (LongAxisAndEEDCalculator stores it).</summary>
        public virtual double? LongAxis { get; protected set; }

        /// <summary>The minor axis of the ellipse with the long axis and the particle's area, in microns.</summary>
        public virtual double? EquivalentEllipseLength { get; protected set; }

        /// <summary>The diameter of the circle of the particle's area, in microns.</summary>
        [NotMapped]
        public double EquivalentCircleDiameter => 2 * Math.Sqrt(PixelArea / Math.PI);
    }
}
