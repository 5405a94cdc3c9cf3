/*
 * Per-particle reporting queries that list which reporting group entries occur in a particle and,
 * for a given entry id, give its perimeter share, area share, absolute area and mineral weight.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public interface IReportingParticle
    {
        ParticleId Id { get; }

        /// <summary>
        /// Read-only, so callers cannot change the set of entry ids through this property.
        /// </summary>
        IReadOnlyCollection<SecondaryListEntryId> MineralsWithinParticleIds { get;}

        int TotalGrains { get; }

        Percentage GetPercentageOfPerimeterForReportingGroup(SecondaryListEntryId reportingGroupId);

        Percentage GetAreaPercentageForReportingGroup(SecondaryListEntryId reportingGroupId);

        AreaMicronsSquared GetAreaForReportingGroup(SecondaryListEntryId reportingGroupId);

        WeightGrams GetMineralWeightForReportingGroup(SecondaryListEntryId reportingGroupId);
    }
}
