/*
 * Get-only holder for a finished liberation calculation: a histogram per secondary list entry for
 * each report type, an empty histogram, and the ids of the particles processed. Only code in the
 * same assembly can construct it, and every value is set once in the constructor.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations
{
    public class SecondaryLiberationReport : ISecondaryLiberationReport
    {
        internal SecondaryLiberationReport(
            ISecondaryParticles sourceData,
            IReadOnlyDictionary<LiberationReportType,IReadOnlyDictionary<SecondaryListEntryId, HistogramNonLinear>> results,
            HistogramNonLinear emptyLiberationHistogram,
            ICollection<ParticleId> particlesProcessed)
        {
            SourceData = sourceData;
            Results = results;
            EmptyLiberationHistogram = emptyLiberationHistogram;
            ProcessedParticles = particlesProcessed;
        }
        public ISecondaryParticles SourceData { get; }
        /// <summary>
        /// The outer key is area or perimeter; the inner key is the list entry the histogram
        /// belongs to.
        /// </summary>
        public IReadOnlyDictionary<LiberationReportType,IReadOnlyDictionary<SecondaryListEntryId, HistogramNonLinear>> Results { get; }
        public HistogramNonLinear EmptyLiberationHistogram { get; }
        public ICollection<ParticleId> ProcessedParticles { get;}
    }
}
