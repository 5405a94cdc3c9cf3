/*
 * Adds the single end member a constraint refers to, on top of the value and flag kept by
 * TernaryConstraint.
 */
namespace Welteren.Configuration.Model
{
    public class CompositionConstraint : TernaryConstraint
    {
        public CompositionConstraint(
            TernaryEndMember endMember,
            double value,
            bool greaterThan)
            : base(value, greaterThan)
        {
            EndMember = endMember;
        }

        public TernaryEndMember EndMember { get; private set; }
    }
}
