/*
 * Mutable holder for a secondary list's name and groups; the groups dictionary starts empty for
 * callers to fill.
 */
using System.Collections.Generic;

namespace WelterenMineralModel.Reporting.SecondaryLists
{
    internal class GeneratedSecondaryReportingGroupDefinitions : ISecondaryListReportingGroupDefinition
    {
        public string SecondaryListName { get; set; }
        public Dictionary<string, List<string>> ReportingGroups { get; } = new Dictionary<string, List<string>>();
    }
}
