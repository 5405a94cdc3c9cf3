/*
 * A named, identified list of reporting group entries, each found by its entry id in
 * ReportingGroups.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public interface ISecondaryList
    {
        SecondaryListId Id { get; }
        string Name { get;  }

        Dictionary<SecondaryListEntryId,ISecondaryListEntry> ReportingGroups { get; }
    }
}
