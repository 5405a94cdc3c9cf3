/*
 * Maps one row pairing a particle and a compositional range with liberation percentages by weight
 * and by perimeter. The full constructor generates the key and copies only the two objects' ids.
 * The public empty constructor leaves every property at its default. Because the setters are
 * private, nothing outside this class can change the values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class ParticlePropertyPrecalculation
    {
        #region Constructors

        public ParticlePropertyPrecalculation(Particle particle,
            CompositionalRange compositionalRange,
            double liberationWeightPercent,
            double liberationPerimeterPercent)
        {
            Id = DatabaseGuidFactory.NextSequentialGuid();
            // Reading particle.Id and compositionalRange.Id means neither argument may be null.
            ParticleId = particle.Id;
            CompositionalRangeId = compositionalRange.Id;
            LiberationWeightPercent = liberationWeightPercent;
            LiberationPerimeterPercent = liberationPerimeterPercent;
        }

        public ParticlePropertyPrecalculation() { }
        #endregion
        #region Public Properties

        [Key]
        public virtual Guid Id { get; private set; }

        public virtual Guid ParticleId { get; private set; }

        public virtual Guid CompositionalRangeId { get; private set; }

        public virtual double LiberationWeightPercent { get; private set; }

        public virtual double LiberationPerimeterPercent { get; private set; }

        #endregion
    }
}
