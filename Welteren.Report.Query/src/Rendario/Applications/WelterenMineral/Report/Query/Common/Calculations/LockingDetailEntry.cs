/*
 * Pairs a secondary list entry id with its percentage in each locking category; the dictionary
 * passed in is stored as the same reference and exposed only through a read-only interface.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations
{
    public class LockingDetailEntry
    {
        public LockingDetailEntry(SecondaryListEntryId id, Dictionary<LockingLiberationCategory, Percentage> liberation)
        {
            Id = id;
            Liberation = liberation;
        }
        public SecondaryListEntryId Id { get; }
        public IReadOnlyDictionary<LockingLiberationCategory, Percentage> Liberation { get; }
    }
}
