/*
 * Bounds one end member's share of the renormalized three-member composition, from below when
 * GreaterThan is set and otherwise from above.
 */
using System.Collections.Generic;

namespace Welteren.LithotypeModel.Rules
{
    public class CompositionConstraint : Constraint
    {
        public TernaryEndMember EndMember { get; private set; }

        public CompositionConstraint(TernaryEndMember endMember, double value, bool greaterThan)
            : base(value, greaterThan)
        {
            EndMember = endMember;
        }

        public override bool Satisifies(IReadOnlyDictionary<TernaryEndMember, double> renormalizedComposition)
        {
            var renormalizedEndMemberProportion = renormalizedComposition[EndMember];
            // Both bounds are inclusive. An end member missing from the dictionary makes the
            // lookup throw.
            return GreaterThan ? renormalizedEndMemberProportion >= Value : renormalizedEndMemberProportion <= Value;
        }
    }
}
