/*
 * Names a secondary list and maps each reporting-group key to a list of strings.
 */
using System.Collections.Generic;

namespace WelterenMineralModel.Reporting.SecondaryLists
{
    public interface ISecondaryListReportingGroupDefinition
    {
        string SecondaryListName { get; }

        Dictionary<string, List<string>> ReportingGroups { get; }
    }
}
