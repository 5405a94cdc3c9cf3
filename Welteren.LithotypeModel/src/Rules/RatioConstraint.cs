/*
 * Bounds the share of one end member within a pair: ToEndMember divided by the sum of both. The
 * third end member has no effect on this test.
 */
using System.Collections.Generic;

namespace Welteren.LithotypeModel.Rules
{
    public class RatioConstraint : Constraint
    {
        public TernaryEndMember FromEndMember { get; private set; }
        public TernaryEndMember ToEndMember { get; private set; }

        public RatioConstraint(TernaryEndMember fromEndMember, TernaryEndMember toEndMember, double value, bool greaterThan)
            : base(value, greaterThan)
        {
            FromEndMember = fromEndMember;
            ToEndMember = toEndMember;
        }

        public override bool Satisifies(IReadOnlyDictionary<TernaryEndMember, double> renormalizedComposition)
        {
            var fromValue = renormalizedComposition[FromEndMember];
            var toValue = renormalizedComposition[ToEndMember];

            // With FromEndMember 0.2 and ToEndMember 0.6, the ratio is 0.6 / 0.8 = 0.75. When both
            // are 0 the result is NaN, and both comparisons then return false.
            var measuredRatio = toValue/(fromValue + toValue);
            return GreaterThan ? measuredRatio >= Value : measuredRatio <= Value;
        }
    }
}
