/*
 * A constraint over two end members, from and to, alongside the value and flag held by
 * TernaryConstraint; the Carbonates defaults build every ratio this way.
 */
namespace Welteren.Configuration.Model
{
    public class RatioConstraint : TernaryConstraint
    {
        public RatioConstraint(
            TernaryEndMember fromEndMember,
            TernaryEndMember toEndMember,
            double value,
            bool greaterThan)
            : base(value, greaterThan)
        {
            FromEndMember = fromEndMember;
            ToEndMember = toEndMember;
        }

        public TernaryEndMember FromEndMember { get; private set; }
        public TernaryEndMember ToEndMember { get; private set; }
    }
}
