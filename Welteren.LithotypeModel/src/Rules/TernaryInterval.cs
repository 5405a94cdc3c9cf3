/*
 * Defines a region of ternary composition as the intersection of its constraints.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welteren.LithotypeModel.Rules {
    public class TernaryInterval {
        public Constraint[] Constraints { get; private set; }
        public TernaryInterval(params Constraint[] constraints) {
            Constraints = constraints;
        }

        public bool Contains(IReadOnlyDictionary<TernaryEndMember, double> renormalizedComposition) {
            // A composition lies inside only when every constraint holds; an interval with no
            // constraints contains every composition, because All is true on an empty set.
            return Constraints.All(c => c.Satisifies(renormalizedComposition));
        }
    }
}
