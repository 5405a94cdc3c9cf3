/*
 * A set of ternary constraints that together describe one region; the input is copied into a list
 * at construction.
 */
namespace Welteren.Configuration.Model
{
    using System.Collections.Generic;
    using System.Linq;

    public class LithologyRegion
    {
        public LithologyRegion(IEnumerable<TernaryConstraint> constraints)
        {
            Constraints = constraints.ToList();
        }

        public ICollection<TernaryConstraint> Constraints { get; private set; }
    }
}
