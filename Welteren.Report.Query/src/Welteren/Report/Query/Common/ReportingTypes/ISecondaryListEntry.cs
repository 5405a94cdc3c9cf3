/*
 * One reporting group entry, a named id holding the reporting minerals it covers, each looked up
 * by compositional range id.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public interface ISecondaryListEntry
    {
        SecondaryListEntryId Id { get; }
        string Name { get; }

        Dictionary<CompositionalRangeId, IReportingMineral> CompositionalRangesInEntry { get; }
    }
}
