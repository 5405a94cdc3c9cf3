/*
 * Defines a named rule whose region is the union of its intervals, so a composition matches when
 * any interval contains it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welteren.LithotypeModel.Rules {
    public class TernaryRule {
        /// <summary>
        /// Has no intervals, so Matches is false for every composition; the rule set returns it
        /// when nothing fits.
        /// </summary>
        public static readonly TernaryRule Unmatched = new TernaryRule("Unmatched", Enumerable.Empty<TernaryInterval>());

        public string Name { get; private set; }

        public IEnumerable<TernaryInterval> Intervals { get; private set; }

        public TernaryRule(string name, IEnumerable<TernaryInterval> includedIntervals) {
            Name = name;
            // Copying to an array enumerates the input once and keeps later changes to the source
            // out of the rule.
            Intervals = includedIntervals.ToArray();
        }

        public bool Matches(IReadOnlyDictionary<TernaryEndMember, double> renormalizedComposition) {
            return Intervals.Any(interval => interval.Contains(renormalizedComposition));
        }
    }
}
