using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class LongArrayExtensions
    {
        /// <summary>
        /// Subtracts the second array from the first, channel by channel (both of one length).
        /// </summary>
        public static void ElementWiseSubtract(this long[] accumulator, long[] arrayToSubtract)
        {
            if (accumulator == null || arrayToSubtract == null || accumulator.Length != arrayToSubtract.Length)
            {
                throw new NotSupportedException("Only arrays of the same length may be subtracted");
            }

            for (var i = 0; i < accumulator.Length; i++)
            {
                accumulator[i] -= arrayToSubtract[i];
            }
        }

        /// <summary>
        /// Adds the second array to the first, channel by channel (both of one length).
        /// </summary>
        public static void ElementWiseAdd(this double[] accumulator, double[] arrayToAdd)
        {
            if (accumulator == null || arrayToAdd == null || accumulator.Length != arrayToAdd.Length)
            {
                throw new NotSupportedException("Only arrays of the same length may be added together");
            }

            for (var i = 0; i < accumulator.Length; i++)
            {
                accumulator[i] += arrayToAdd[i];
            }
        }

        /// <summary>
        /// True for a null or empty sequence.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
