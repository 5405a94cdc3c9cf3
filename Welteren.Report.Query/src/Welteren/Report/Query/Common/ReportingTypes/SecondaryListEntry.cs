/*
 * One reporting group: an id, a display name and the minerals it gathers, keyed by compositional
 * range id. The dictionary starts empty and callers add to it. MergedGrain holds an entry as its
 * ReportingGroupInfo, and ReportingParticle groups its totals by the entry's Id.
 */
using System.Collections.Generic;
using Welteren.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class SecondaryListEntry : ISecondaryListEntry
    {
        public SecondaryListEntry(SecondaryListEntryId id, string displayName)
        {
            Id = id;
            Name = displayName;
            CompositionalRangesInEntry = new Dictionary<CompositionalRangeId, IReportingMineral>();
        }

        public SecondaryListEntryId Id { get; }

        public string Name { get; }

        public Dictionary<CompositionalRangeId, IReportingMineral> CompositionalRangesInEntry { get; }

        public override string ToString()
        {
            return $"SecondaryListEntry {Name} - {Id}, {CompositionalRangesInEntry.Count} minerals";
        }
    }
}
