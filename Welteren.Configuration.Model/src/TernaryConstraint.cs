/*
 * Base for constraints: a threshold value and a direction flag, both fixed at construction, with
 * the end members added by subclasses.
 */
namespace Welteren.Configuration.Model
{
    public abstract class TernaryConstraint
    {
        protected TernaryConstraint(double value, bool greaterThan)
        {
            Value = value;
            GreaterThan = greaterThan;
        }

        public double Value { get; private set; }

        public bool GreaterThan { get; private set; }
    }
}
