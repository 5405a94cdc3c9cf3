using System;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension method for number.
    /// </summary>
    public static class NumberExtensions
    {
        /// <summary>
        /// Makes a negative value to zero.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static short MakeNegativeZero(this short value)
        {
            // 0 is cast so the short overload of Math.Max is used. Example: -5 gives 0, 7 stays 7.
            return (short)Math.Max((short)0, value);
        }

        /// <summary>
        /// Makes a negative value to zero.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static int MakeNegativeZero(this int value)
        {
            // Example: int.MinValue gives 0, and positive values are returned unchanged.
            return Math.Max(0, value);
        }

        /// <summary>
        /// Makes a negative value to zero.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static long MakeNegativeZero(this long value)
        {
            // The long overload is used, with 0 widened to long. Example: -1L gives 0L.
            return Math.Max(0, value);
        }
    }
}
