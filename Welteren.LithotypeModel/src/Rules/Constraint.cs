/*
 * Base for rule conditions: a threshold Value, a direction flag, and a test against a renormalized
 * end-member composition.
 */
using System.Collections.Generic;

namespace Welteren.LithotypeModel.Rules
{
    public abstract class Constraint
    {
        public double Value { get; protected set; }
        public bool GreaterThan { get; protected set; }

        protected Constraint(double value, bool greaterThan)
        {
            Value = value;
            GreaterThan = greaterThan;
        }

        public abstract bool Satisifies(IReadOnlyDictionary<TernaryEndMember, double> renormalizedComposition);
    }
}
