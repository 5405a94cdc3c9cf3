/*
 * Converts between bin style values and their display text, using one dictionary for both
 * directions.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    public static class SizeDistributionStyleFactory
    {
        private static readonly Dictionary<SizeDistributionBinStyle, string> HumanReadableStrings = new Dictionary<SizeDistributionBinStyle, string>
        {
            { SizeDistributionBinStyle.CALC_METHOD_4SQRT2, "4 Sqrt 2" },
            { SizeDistributionBinStyle.CALC_METHOD_SQRT2, "Sqrt 2" },
            { SizeDistributionBinStyle.CALC_METHOD_ALTSQRT2, "Alt Sqrt 2" },
            { SizeDistributionBinStyle.DynamicLogSpaced, "Dynamic" }
        };

        /// <summary>
        /// Throws KeyNotFoundException for a style that has no entry in the dictionary.
        /// </summary>
        public static string AsString(SizeDistributionBinStyle style)
        {
            return HumanReadableStrings[style];
        }

        /// <summary>
        /// Runs a linear search for an exact, case-sensitive text match. Unknown or null text
        /// returns DynamicLogSpaced instead of failing.
        /// </summary>
        public static SizeDistributionBinStyle Parse(string s)
        {
            var match = HumanReadableStrings.Where(kvp => kvp.Value == s).ToList();
            return (match.Any() ? match.First().Key : SizeDistributionBinStyle.DynamicLogSpaced);
        }
    }
}
