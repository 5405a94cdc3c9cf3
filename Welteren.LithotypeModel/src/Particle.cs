/*
 * Persisted particle holding a set of image layers. At construction it totals the intensity of its
 * mineral layers only, and turns each mineral's share of that total into the fractions used for
 * lookup and for lithotyping against a ternary rule set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Welteren.LithotypeModel
{
    [Table("Particle")]
    public class Particle
    {
        public virtual Guid ClassificationId { get; protected set; }

        public virtual Guid Id { get; protected set; }

        /// <summary>
        /// Set once in the public constructor from the mineral layers; it is not recomputed if
        /// ImageLayers later changes.
        /// </summary>
        public virtual double SumOfMineralIntensities { get; protected set; }

        public virtual ICollection<ParticleImageLayer> ImageLayers { get; protected set; }

        // Needed for EF
        protected Particle()
        {
        }

        public Particle(Guid id, Guid classificationId, IEnumerable<ParticleImageLayer> layers)
        {
            Id = id;
            ClassificationId = classificationId;
            ImageLayers = layers.ToList();
            // Element and textural layers are ignored here, so only mineral intensity feeds the
            // total.
            SumOfMineralIntensities = GetImageLayers<ParticleMineralImageLayer>().Sum(l => l.SumOfIntensities);
        }

        public IEnumerable<T> GetImageLayers<T>() where T : ParticleImageLayer
        {
            return ImageLayers.OfType<T>();
        }

        /// <summary>
        /// This isn't really a get/set property, it's just a method implemented
        /// as a property. Do not assume ease of retrieval through this method.
        /// Don't abuse the behavior of this property!
        /// </summary>
        public IReadOnlyDictionary<Mineral, double> AreaOfMinerals
        {
            get
            {
                // Rebuilt on every read. Mineral layers totalling 30 and 10 give 0.75 and 0.25. A
                // zero total makes every value NaN. Two layers with the same Mineral instance make
                // ToDictionary throw.
                return ImageLayers.OfType<ParticleMineralImageLayer>().ToDictionary(layer => layer.Mineral, layer => layer.SumOfIntensities / SumOfMineralIntensities);
            }
        }

        /// <summary>
        /// Returns the percentage of the whole (0-1)
        /// </summary>
        public double AreaOfMineral(Guid mineralId)
        {
            // Returns 0 when no layer has that mineral id, and throws if more than one does.
            return AreaOfMinerals.Where(x => x.Key.Id == mineralId).Select(x => x.Value).SingleOrDefault();
        }

        public ParticleLithology Lithotype(Rules.TernaryRuleSet ruleSet)
        {
            IReadOnlyDictionary<Rules.TernaryEndMember, double> renormalizedComposition;
            // When Match returns no renormalized composition, each end-member proportion below is
            // set to 0 instead of being looked up.
            var rule = ruleSet.Match(AreaOfMinerals, out renormalizedComposition);
            return new ParticleLithology
            {
                Rule = rule,
                EndMemberProportion1 = new TernaryVariableProportion { EndMember = ruleSet.EndMember1, Proportion = renormalizedComposition == null ? 0 : renormalizedComposition[ruleSet.EndMember1] },
                EndMemberProportion2 = new TernaryVariableProportion { EndMember = ruleSet.EndMember2, Proportion = renormalizedComposition == null ? 0 : renormalizedComposition[ruleSet.EndMember2] },
                EndMemberProportion3 = new TernaryVariableProportion { EndMember = ruleSet.EndMember3, Proportion = renormalizedComposition == null ? 0 : renormalizedComposition[ruleSet.EndMember3] }
            };
        }
    }
}
