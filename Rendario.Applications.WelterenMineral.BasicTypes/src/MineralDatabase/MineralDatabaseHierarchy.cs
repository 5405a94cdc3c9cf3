/*
 * Defines two parallel four-step level enums and display labels for ReportingLevel. AsString maps
 * a level to its label. Parse maps a label back to its level, ignoring case. IsLowerOrderThan
 * compares enum order, where later values are lower order.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Rendario.Applications.WelterenMineral.Utils;

    public static class MineralDatabaseHierarchy
    {
        /// <summary>
        /// The labels differ from the enum names for the last two levels ("Mineral", "Species"), so
        /// Parse accepts labels, not enum names.
        /// </summary>
        private static Dictionary<ReportingLevel, string> humanReadableLabel = 
            new Dictionary<ReportingLevel, string>
                {
                    { ReportingLevel.Class, "Class" },
                    { ReportingLevel.Type, "Type" },
                    { ReportingLevel.SolidSolution, "Mineral" },
                    { ReportingLevel.CompositionalRange, "Species" },
                };

        public enum ClassificationLevel
        {
            Class = 0,

            Type,

            Mineral,

            Species
        }

        public enum ReportingLevel
        {
            Class = 0,
            Type,
            SolidSolution,
            CompositionalRange
        }

        public static IEnumerable<ReportingLevel> ReportingLevels => EnumExtensions.GetValues<ReportingLevel>();

        public static IEnumerable<ClassificationLevel> ClassificationLevels => EnumExtensions.GetValues<ClassificationLevel>();

        public static string AsString(this ReportingLevel l)
        {
            return humanReadableLabel[l];
        }

        public static ReportingLevel Parse(string s)
        {
            // For example, "species" gives CompositionalRange. "SolidSolution", null, or any
            // unmatched text throws ArgumentOutOfRangeException.
            var higherLevels = humanReadableLabel.Where(n => string.Compare(s, n.Value, StringComparison.InvariantCultureIgnoreCase) == 0).ToList();

            if (higherLevels.Any())
            {
                return higherLevels.First().Key;
            }

            throw new ArgumentOutOfRangeException(string.Format("Cannot parse {0} into a dana level", s));
        }

        public static bool IsLowerOrderThan(this ReportingLevel first, ReportingLevel second)
        {
            // For example, CompositionalRange.IsLowerOrderThan(Type) compares 3 with 1 and is
            // true. A level compared with itself gives false.
            return first.CompareTo(second) > 0;
        }
    }
}
