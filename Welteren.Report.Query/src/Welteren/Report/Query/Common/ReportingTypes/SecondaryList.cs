/*
 * Named list of reporting groups, each an ISecondaryListEntry keyed by its entry id. The
 * dictionary starts empty, callers fill it, and ToString reports its current count.
 */
using System.Collections.Generic;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class SecondaryList : ISecondaryList
    {
        public SecondaryListId Id { get; }

        public string Name { get; }

        public Dictionary<SecondaryListEntryId, ISecondaryListEntry> ReportingGroups { get; }

        public SecondaryList(SecondaryListId id, string name)
        {
            Id = id;
            Name = name;
            ReportingGroups = new Dictionary<SecondaryListEntryId, ISecondaryListEntry>();
        }

        public override string ToString()
        {
            return $"SecondaryList-{Name}({Id}) : {ReportingGroups.Count} entries";
        }
    }
}
