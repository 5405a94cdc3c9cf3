/*
 * A particle population for one secondary list: its particles plus per-entry totals of area and
 * weight. LiberationBaseFactory uses the weight totals as denominators.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    public interface ISecondaryParticles
    {
        ISecondaryList SecondaryList { get; }
        IReportingParticle[] Particles { get; }
        IReadOnlyDictionary<SecondaryListEntryId, AreaMicronsSquared> TotalAreaByMineral { get; }
        IReadOnlyDictionary<SecondaryListEntryId, WeightGrams> TotalWeightByMineral { get; }
    }
}
