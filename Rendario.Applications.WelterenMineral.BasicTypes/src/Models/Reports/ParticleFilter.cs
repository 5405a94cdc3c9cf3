/*
 * Row of the ParticleFilter table holding, for each tile set, particle and mineral, a minimum
 * particle area and weight.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// Information about particles required in order to be
    /// consumable by application.
    /// </summary>
    [Table("ParticleFilter")]
    public class ParticleFilter
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ParticleFilter()
        {
        }


        /// <summary>
        /// Stores the five values as given with no validation, so negative or NaN minimums are
        /// kept.
        /// </summary>
        public ParticleFilter(Guid tileSetId,
            Guid particleId,
            Guid mineralId,
            double minParticleArea,
            double minParticleWeight)
        {
            this.TileSetId = tileSetId;
            this.ParticleId = particleId;
            this.MineralId = mineralId;
            this.MinParticleArea = minParticleArea;
            this.MinParticleWeight = minParticleWeight;
        }

        /// <summary>
        /// The three Guid properties form the composite key with column orders 0 to 2; the Key and
        /// Column attributes may appear in either order with the same effect.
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

        public virtual double MinParticleArea { get; private set; }

        public virtual double MinParticleWeight { get; private set; }
    }
}
