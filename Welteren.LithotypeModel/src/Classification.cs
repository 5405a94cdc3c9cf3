/*
 * Holds one classification run: a named, dated set of particles tied to a mineral list. It turns
 * those particles into lithology summaries through a ternary rule set. Each summary first drops
 * particles whose mineral intensities sum to zero, then lithotypes each remaining particle with
 * the given rules and weights it by its intensity totals before handing the tuples to
 * Distribution.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralId;
using Rendario.Applications.WelterenMineral.Utils;
using Welteren.LithotypeModel.Rules;

namespace Welteren.LithotypeModel
{
    [Table("Classification")]
    public class Classification
    {
        // Needed for EF
        protected Classification()
        {
        }

        public Classification(Guid id, string name, DateTime creationDate, Guid mineralListId)
        {
            Id = id;
            Name = name;
            CreationDate = creationDate;
            MineralListId = mineralListId;
            // Only this constructor creates the collection, so AddParticles would fail on a null
            // Particles if the instance came from the parameterless constructor and nothing filled
            // it.
            Particles = new List<Particle>();
        }

        public virtual Guid Id { get; protected set; }

        [Required]
        public virtual string Name { get; protected set; }

        public virtual DateTime CreationDate { get; protected set; }

        public virtual Guid MineralListId { get; protected set; }

        public virtual ICollection<Particle> Particles { get; protected set; }

        /// <summary>
        /// Appends without checking for duplicates or for a matching ClassificationId.
        /// </summary>
        public void AddParticles(IEnumerable<Particle> particles)
        {
            foreach (var particle in particles)
                Particles.Add(particle);
        }

        public IEnumerable<Tuple<TernaryRule, double>> LithologyDistribution(Rules.TernaryRuleSet rules)
        {
            // Each particle contributes one tuple: its matched rule, weighted by its total mineral
            // intensity.
            return Particles.Where(p => p.SumOfMineralIntensities > 0).Select(p => Tuple.Create(p.Lithotype(rules).Rule, p.SumOfMineralIntensities)).Distribution();
        }

        private IEnumerable<Tuple<TernaryRule, Mineral, double>> FlattenedModal(Rules.TernaryRuleSet rules)
        {
            // Flattens each particle into one tuple per mineral layer, pairing that particle's
            // matched rule with the layer's mineral and intensity sum, so a particle with three
            // mineral layers yields three tuples sharing one rule.
            return Particles.Where(p => p.SumOfMineralIntensities > 0).SelectMany(
                p => p.GetImageLayers<ParticleMineralImageLayer>().Select(
                    layer => Tuple.Create(p.Lithotype(rules).Rule, layer.Mineral, layer.SumOfIntensities)
                    )
                );
        }

        /// <summary>
        /// Gets the proportion of a lithology that is made up of modal abundances. Sums to 100% for lithology.
        /// </summary>
        public IEnumerable<Tuple<TernaryRule, Mineral, double>> LithologyModalMineralogy(TernaryRuleSet rules)
        {
            return FlattenedModal(rules).Distribution();
        }

        /// <summary>
        /// Gets the proportion of a lithology that is based on the mineral proportions derived from Assay-mode mineral compositions. Sums to 100% for lithology.
        /// </summary>
        public IEnumerable<Tuple<TernaryRule, string, double>> LithologyAssay(TernaryRuleSet rules, IMineralDatabase mineralDatabase)
        {
            throw new NotImplementedException("Need to fix lithotyping");
        }

        public string GetFriendlyName()
        {
            // Keeps the file-name part of Name without its extension and turns spaces into
            // hyphens, so "Run 1.csv" becomes "Run-1". A null Name gives null.
            return Path.GetFileNameWithoutExtension(Name)?.Replace(" ", "-");
        }
    }
}
