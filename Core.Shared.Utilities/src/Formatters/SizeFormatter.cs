/*
 * Turns a byte count into text with a binary unit, such as "1.5 KB". The signed and 32-bit
 * overloads reject negative values and widen to ulong, where the formatting happens.
 */
namespace Core.Shared.Utilities.Formatters
{
    using System;

    public static class SizeFormatter
    {
        private static string[] SizeSuffixes { get; } = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        private const int ZeroBytes = 0;
        private const long One = 1;
        private const int OneK = 1024;
        private const int Ten = 10;

        public static string Format(this int value)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Value can't be negative");
            }

            return Format((ulong) value);
        }

        public static string Format(this uint value)
        {
            return Format((ulong) value);
        }

        public static string Format(this long value)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Value can't be negative");
            }

            return Format((ulong) value);
        }

        /// <summary>
        /// Formats a size in bytes to a human readable string reflecting the appropriate unit
        /// </summary>
        /// <param name="value">Value in bytes</param>
        /// <returns>A human readable string reflecting the appropriate unit</returns>
        public static string Format(this ulong value)
        {
            if (value == ZeroBytes)
            {
                return "0 bytes";
            }

            // The integer part of the base-1024 logarithm picks the unit: 1536 gives 1.058, so
            // count is 1, which is KB.
            var count = (int)Math.Log(value, OneK);

            // Divides by 1024^count through a shift of 10 bits per unit, so 1536 / 1024 = 1.5 and
            // prints "1.5 KB". For 1023, count stays 0 and the result is "1,023.0 bytes", using
            // the current culture's group separator from n1.
            var result = (decimal)value / (One << (count * Ten));

            return string.Format("{0:n1} {1}", result, SizeSuffixes[count]);
        }
    }
}
