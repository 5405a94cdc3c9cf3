using System;
using System.Globalization;
using System.Text;
using Core.Shared.Utilities.Resources;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension methods for the <see cref="System.String" /> class.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Uses string format to create an invariant string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        public static string FormatInvariant(this string value, params object[] arguments)
        {
            // The invariant culture keeps output the same on every machine, e.g. 1.5 prints as
            // "1.5", not "1,5". A placeholder index beyond the arguments throws a FormatException.
            return string.Format(CultureInfo.InvariantCulture, value, arguments);
        }

        /// <summary>
        /// Compares the two instances case insensitive.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="other">The other.</param>
        /// <returns></returns>
        public static bool CompareIgnoreCase(this string item, string other)
        {
            // Ordinal and culture-independent. Two nulls compare equal, but null and "" do not.
            return string.Compare(item, other, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Checks whether the item contains the given string; when item is null false will be returned.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="contains">The contains.</param>
        /// <returns></returns>
        public static bool ContainsIgnoreCase(this string item, string contains)
        {
            // A null or empty item gives false, even when contains is "". A null contains throws
            // when item is non-empty.
            return !string.IsNullOrEmpty(item) && item.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Throws an exception when a value is null or empty.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        public static string ThrowWhenNullOrEmpty(this string value, string propertyName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(Messages.PropertyCanNotBeNullOrEmpty.FormatInvariant(propertyName));
            }

            // Only the exact empty string is rejected. Whitespace passes.
            if (value == string.Empty)
            {
                throw new ArgumentException(Messages.PropertyCanNotBeNullOrEmpty.FormatInvariant(propertyName));
            }

            return value;
        }

        /// <summary>
        /// Replaces all string instances by a specified string comparison.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="comparison">The comparison.</param>
        /// <returns></returns>
        public static string Replace(this string str, string oldValue, string newValue, StringComparison comparison)
        {
            // Validate parameters
            oldValue.ThrowWhenNullOrEmpty(nameof(oldValue));

            // Initialize
            var startIndex = str.IndexOf(oldValue, comparison);
            // With no match, the original instance is returned without allocating.
            if (startIndex == -1)
            {
                return str;
            }

            var sb = new StringBuilder();
            var foundIndex = 0;

            while (startIndex != -1)
            {
                // Copies the text between the end of the previous match and this match.
                sb.Append(str, foundIndex, startIndex - foundIndex);
                sb.Append(newValue);

                // The search resumes after the match, so matches never overlap and newValue is not
                // re-scanned. Example: "aaa" with "aa" and "b" gives "ba". A null newValue removes
                // the matches.
                foundIndex = startIndex + oldValue.Length;
                startIndex = str.IndexOf(oldValue, foundIndex, comparison);
            }

            // Appends the text after the last match.
            sb.Append(str, foundIndex, str.Length - foundIndex);
            return sb.ToString();
        }
    }
}
