/*
 * Defines the report contracts. ISecondaryReport exposes the source particles, and the liberation
 * and locking reports extend it with results keyed by area or perimeter report type.
 * SecondaryLockingReport is a settable holder. For each type, its results give a summary entry per
 * mineral and a nested map from one entry to another, each carrying percentages per locking
 * category.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations
{
    public class SecondaryLockingReport : ISecondaryLockingReport
    {
        public ISecondaryParticles SourceData { get; set; }
        public IReadOnlyDictionary<LiberationReportType, ISecondaryLockingReportType> Results { get; set; }
        public Percentage LockingPercentThreshold { get; set; }
        /// <summary>
        /// Callers of the ISecondaryLockingReport interface do not see this list; only the concrete
        /// class does.
        /// </summary>
        public List<ParticleId> ProcessedParticles { get; set; }
    }

    /// <summary>
    /// Internal, so code outside the assembly reaches it only through ISecondaryLockingReportType.
    /// </summary>
    internal class SecondaryLockingReportType : ISecondaryLockingReportType
    {   //  the largest % of C binary-locked with B is 20% in B.
        /// <summary>
        /// One entry per secondary list entry, keyed by its id, with that entry's percentage in
        /// each locking category.
        /// </summary>
        public IReadOnlyDictionary<SecondaryListEntryId, LockingDetailEntry> Summary { get; set; }

        //  lessLiberatedMineral / mostLiberatedMineral
        //  I want invalid pairings to still return nulls.
        public IReadOnlyDictionary<SecondaryListEntryId, Dictionary<SecondaryListEntryId, LockingDetailEntry>> LockingAssociationByMineral { get; set; }
    }

    public enum LockingLiberationCategory
    {
        /// <summary>
        /// The values start at 1, so default(LockingLiberationCategory), which is 0, matches no
        /// named category.
        /// </summary>
        Liberated = 1,
        BinaryLocked = 2,
        TernaryLocked = 3,
        ComplexLocked = 4
    }

    public interface ISecondaryLockingReport:ISecondaryReport
    {
        IReadOnlyDictionary<LiberationReportType, ISecondaryLockingReportType> Results { get; }
        Percentage LockingPercentThreshold { get; }
    }

    public interface ISecondaryReport
    {
        ISecondaryParticles SourceData { get; }
    }

    public interface ISecondaryLiberationReport : ISecondaryReport
    {
        IReadOnlyDictionary<LiberationReportType,IReadOnlyDictionary<SecondaryListEntryId,HistogramNonLinear>> Results { get; }
        HistogramNonLinear EmptyLiberationHistogram { get; }
    }

    public interface ISecondaryLockingReportType
    {
        IReadOnlyDictionary<SecondaryListEntryId, LockingDetailEntry> Summary { get; }

        //  lessLiberatedMineral / mostLiberatedMineral
        //  I want invalid pairings to still return nulls.
        IReadOnlyDictionary<SecondaryListEntryId, Dictionary<SecondaryListEntryId, LockingDetailEntry>> LockingAssociationByMineral { get; }

    }
}
