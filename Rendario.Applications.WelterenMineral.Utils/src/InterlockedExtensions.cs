/*
 * Adds to a shared double atomically by retrying a compare-and-swap, and returns the sum this call
 * stored.
 */
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class InterlockedExtensions
    {
        /// <param name="location1">The variable to be modified</param>
        /// <param name="value">The new value to be assigned.</param>
        public static double Add(ref double location1, double value)
        {
            double currentValue = location1;
            double tempValue;
            double newValue;
            do
            {
                tempValue = currentValue;
                newValue = tempValue + value;
                // Writes newValue only if location1 still equals tempValue. Otherwise the returned
                // current value feeds the next try.
                currentValue = Interlocked.CompareExchange(ref location1, newValue, tempValue);
            }
            while (currentValue != tempValue);
            return newValue;
        }
    }
}
