/*
 * Classifies a particle's mineral fractions against three end members. Match checks that the
 * fractions sum to about one, adds each mineral's fraction to the end member that lists it, counts
 * the rest as unmatched, and rescales the end-member totals to sum to one. If the unmatched share
 * passes the threshold, the unmatched rule is returned. Otherwise the first rule whose intervals
 * contain the rescaled composition is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welteren.LithotypeModel.Rules {
    public class TernaryRuleSet {
        public TernaryEndMember EndMember1 { get; private set; }
        public TernaryEndMember EndMember2 { get; private set; }
        public TernaryEndMember EndMember3 { get; private set; }
        /// <summary>
        /// Builds a new array on each read, so a caller cannot change the end members through it.
        /// </summary>
        public TernaryEndMember[] EndMembers { get { return new[] { EndMember1, EndMember2, EndMember3 }; } }

        public IEnumerable<TernaryRule> Rules { get; private set; }

        public double UnmatchedThreshold { get; private set; }

        /// <summary>
        /// With the default, a particle that is more than half outside the end members is
        /// unmatched.
        /// </summary>
        public TernaryRuleSet(TernaryEndMember end1, TernaryEndMember end2, TernaryEndMember end3, IEnumerable<TernaryRule> rules, double unmatchedThreshold = 0.50) {
            EndMember1 = end1;
            EndMember2 = end2;
            EndMember3 = end3;
            UnmatchedThreshold = unmatchedThreshold;
            Rules = rules.ToArray();

            var endMembers = EndMembers;
        }

        public TernaryRule Match(IReadOnlyDictionary<Mineral, double> fullParticleComposition, out IReadOnlyDictionary<TernaryEndMember, double> ternaryVariableComposition)
        {
            if (fullParticleComposition == null) {
                throw new ArgumentNullException("fullParticleComposition");
            }

            // make sure sums to 1
            var totalFraction = fullParticleComposition.Values.Sum();
            // Tolerance 0.01: a total of 0.995 passes, and 1.02 throws.
            if (System.Math.Abs(1.00 - totalFraction) > 0.01) {
                throw new ArgumentException(string.Format("Particle composition must sum to 100% : got {0:P2}", totalFraction));
            }

            var mixtureComposition = RenormalizeComposition(fullParticleComposition, EndMembers, out double unmatchedComposition);
            // Set before the threshold check, so callers get it even for unmatched results.
            ternaryVariableComposition = mixtureComposition;

            // if the unmatched phases add up to more than the threshold of the particle composition, it's completely unmatched
            if (unmatchedComposition > this.UnmatchedThreshold)
            {
                return TernaryRule.Unmatched;
            }

            // Rule order matters: the first match wins even when later rules also match.
            return this.Rules.FirstOrDefault(rule => rule.Matches(mixtureComposition)) ?? TernaryRule.Unmatched;
        }

        public static IReadOnlyDictionary<TernaryEndMember, double> RenormalizeComposition(
            IReadOnlyDictionary<Mineral, double> fullParticleComposition,
            IEnumerable<TernaryEndMember> endMembers,
            out double unmatchedComposition) {
            var end_member_lookup = BuildEndMemberLookup(endMembers);

            var compositions = GetEndMemberCompositions(fullParticleComposition, end_member_lookup, out unmatchedComposition);
            var normalized = Normalize(compositions);

            return normalized;
        }

        private static IReadOnlyDictionary<Mineral, TernaryEndMember> BuildEndMemberLookup(IEnumerable<TernaryEndMember> endMembers)
        {
            // Throws if a mineral is listed twice, under the same or different end members,
            // because ToDictionary rejects duplicate keys.
            return endMembers
                .SelectMany(endMember => endMember.Minerals.Select(mineral => new { endMember, mineral } ))
                .ToDictionary(x => x.mineral, x => x.endMember);
        }

        private static IReadOnlyDictionary<TernaryEndMember, double> GetEndMemberCompositions(IReadOnlyDictionary<Mineral, double> fullParticleComposition, IReadOnlyDictionary<Mineral, TernaryEndMember> endMemberLookup, out double unmatchedComposition) {
            unmatchedComposition = 0;

            // Starts each end member that owns at least one mineral at zero, so it appears in the
            // result even when absent from the particle.
            var endMemberCompositions = endMemberLookup.Values
                .Distinct()
                .ToDictionary(x => x, x => 0d);

            foreach (var mineral in fullParticleComposition.Keys) {
                if (endMemberLookup.TryGetValue(mineral, out TernaryEndMember endMember)) {
                    // Example: A 0.5 and B 0.2 under end member X, and C 0.3 under none: X gets
                    // 0.7 and the unmatched share is 0.3.
                    endMemberCompositions[endMember] += fullParticleComposition[mineral];
                } else {
                    unmatchedComposition += fullParticleComposition[mineral];
                }
            }

            return endMemberCompositions;
        }

        private static IReadOnlyDictionary<TernaryEndMember, double> Normalize(IReadOnlyDictionary<TernaryEndMember, double> endMemberCompositions) {
            var total = endMemberCompositions.Values.Sum();
            // Example: totals 0.3, 0.2 and 0.0 sum to 0.5 and become 0.6, 0.4 and 0.0.
            if (total != 0.0) {
                var result = endMemberCompositions.ToDictionary(x => x.Key, x => x.Value / total);
                return result;
            }

            // With no end-member fraction there is nothing to rescale, so null is returned instead
            // of dividing by zero.
            return null;
        }
    }
}
