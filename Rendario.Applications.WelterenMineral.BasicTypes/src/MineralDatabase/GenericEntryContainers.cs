/*
 * Picks one entry per label at a chosen reporting level and compares labels by name.
 * GetRepresentativeEntryAtLevel groups entries by their EntryLabel, whose equality ignores case
 * and the Synthesised flag. From each group it takes a synthetic entry if there is one, otherwise
 * the first entry, and sorts these picks by Sequence. The result is a lazy query, rebuilt on each
 * enumeration.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public static class MineralDatabaseEntryExtensions
    {
        public static IEnumerable<CompositionalRangeEntry> GetRepresentativeEntryAtLevel(this IEnumerable<CompositionalRangeEntry> minerals,
            MineralDatabaseHierarchy.ReportingLevel mineralDisplayLevel)
        {
            // GroupBy uses EntryLabel's Equals and GetHashCode, so "Quartz" and "QUARTZ" share a
            // group. Groups keep source order and OrderBy is stable, so equal sequences stay in
            // that order.
            return minerals.GroupBy(e => e.GetLabelAtLevel(mineralDisplayLevel))
                           .Select(group => group.GetRepresentativeEntryForMineralGrouping())
                           .OrderBy(entry => entry.Sequence);
        }

        public static CompositionalRangeEntry GetRepresentativeEntryForMineralGrouping(this IEnumerable<CompositionalRangeEntry> minerals)
        {
            var list = minerals.ToList();
            // First throws on an empty sequence, which a GroupBy group never is.
            // CompositionalRangeEntry.Synthetic is always false, so for those entries the first
            // one wins.
            return list.FirstOrDefault(g => g.Synthetic) ?? list.First();
        }
    }

    public class EntryLabel
    {
        public bool Synthesised { get; private set; }

        public string Name { get; private set; }

        public EntryLabel(string name, bool synthesised)
        {
            Synthesised = synthesised;
            Name = name;
        }

        public static bool operator==(EntryLabel label1, EntryLabel label2)
        {
            // Two nulls are equal and a null against a label is not; otherwise the comparison
            // falls through to Equals.
            if (ReferenceEquals(label1, null)) { return ReferenceEquals(label2, null); }
            return label1.Equals(label2);
        }

        public static bool operator !=(EntryLabel label1, EntryLabel label2)
        {
            return !(label1 == label2);
        }

        public override bool Equals(object other)
        {
            var otherLabel = other as EntryLabel;
            if (otherLabel == null) { return false; }
            return Equals(otherLabel);
        }

        public bool Equals(EntryLabel other)
        {
            if (other == null) { return false; }
            // Synthesised is not compared, so a plain and a synthesised label with the same name
            // are equal.
            return string.Equals(Name, other.Name, System.StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            // A null name hashes to 0, consistent with Equals, where two null names compare equal.
            if (Name == null) { return 0; }
            return System.StringComparer.InvariantCultureIgnoreCase.GetHashCode(Name);
        }

        public string DecoratedName
        {
            get
            {
                // Example: a synthesised "Pyrite" shows as "Pyrite*".
                return Synthesised ? string.Format("{0}*", Name) : Name;
            }
        }
    }
}
