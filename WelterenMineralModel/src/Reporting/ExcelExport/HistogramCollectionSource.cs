using System.Collections.Generic;
using System.Linq;
using static Rendario.Applications.WelterenMineral.Utils.Collections.ArrayFactory;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// Histogram sources of several projects and tile sets, written as one table: the rows of every
    /// source, all binned alike.
    /// </summary>
    public class HistogramCollectionSource
    {
        public class ReportKey
        {
            public string ProjectName { get; set; }

            public string TilesetName { get; set; }

            public override bool Equals(object obj) =>
                obj is ReportKey other && other.ProjectName == ProjectName && other.TilesetName == TilesetName;

            public override int GetHashCode() => (ProjectName?.GetHashCode() ?? 0) * 31 + (TilesetName?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// One source per project and tile set.
        /// </summary>
        public Dictionary<ReportKey, IDataHistogramSource> Reports { get; } = new Dictionary<ReportKey, IDataHistogramSource>();

        /// <summary>
        /// The 1-based column of the first bin, after the naming columns.
        /// </summary>
        public int FirstDataColumn => Reports.Values.First().NumHistogramHeaderColumns + 1;

        /// <summary>
        /// Sets every source to the same bins, then gives their rows, source by source.
        /// </summary>
        public IEnumerable<IHistogramData> ComputeAggregatedHistogramReport(int histogramBins, HistogramBinSpacing spacing, double minimumBin, double maximumBin)
        {
            foreach (var report in Reports)
            {
                var source = report.Value;
                source.HistogramBins = histogramBins;
                source.Spacing = spacing;
                source.MinimumHistogramBin = minimumBin;
                source.MaximumHistogramBin = maximumBin;
                foreach (var row in source.GetHistogramRows(report.Key.ProjectName, report.Key.TilesetName))
                {
                    yield return row;
                }
            }
        }
    }
}
