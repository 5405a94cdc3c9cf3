/*
 * Lets any secondary report turn an entry id into its name by passing the lookup straight through
 * to the report's source particle data.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations
{
    public static class ISecondaryLiberationAndLockingReportExtensions
    {
        public static string GetName(this ISecondaryReport report, SecondaryListEntryId id)
        {
            return report.SourceData.GetName(id);
        }
    }
}
