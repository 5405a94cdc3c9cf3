/*
 * Turns a secondary liberation report into histogram rows for the export, with one row per result
 * entry of the chosen report type. The constructor takes the bin count from the report's empty
 * liberation histogram and sets the upper bin bound to the 0–1 liberation range. GetHistogramRows
 * sorts the results by entry name and pairs each entry's histogram with the project, tile set and
 * entry names.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using static Rendario.Applications.WelterenMineral.Utils.Collections.ArrayFactory;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// A liberation report (by area or by free surface) as histogram rows: one row per secondary
    /// list entry, giving the entry's mineral weight in each liberation bin from 0 to 1.
    /// </summary>
    public class LiberationDenormalisedSource : IDataHistogramSource
    {
        private const string MapsProjectName = "Maps Project";
        private const string TilesetName = "Tileset";
        private const string MineralName = "Mineral";

        private readonly ISecondaryLiberationReport _report;
        private readonly LiberationReportType _reportType;

        public LiberationDenormalisedSource(ISecondaryLiberationReport report, LiberationReportType reportType)
        {
            _report = report;
            _reportType = reportType;
            // One bin per X value of the empty histogram, matching the bin edges that HeaderRow
            // writes after the naming columns.
            HistogramBins = report.EmptyLiberationHistogram.X.Length;
            // MinimumHistogramBin keeps its default of 0.0, so the bins start out spanning 0 to 1,
            // like MinimumValue and MaximumValue.
            MaximumHistogramBin = MaximumValue;
        }

        /// <summary>
        /// The three naming columns, then the lower edge of each bin.
        /// </summary>
        public List<string> HeaderRow =>
            new[] { MapsProjectName, TilesetName, MineralName }
                .Concat(_report.EmptyLiberationHistogram.X.Select(x => x.ToString(CultureInfo.InvariantCulture)))
                .ToList();

        /// <summary>
        /// Matches the three names that HeaderRow and every row place before the bin values.
        /// </summary>
        public int NumHistogramHeaderColumns => 3;

        /// <summary>
        /// The mineral (secondary list entry) names the series.
        /// </summary>
        public int HistogramSeriesNameColumn => 2;

        public int HistogramBins { get; set; }

        public HistogramBinSpacing Spacing { get; set; } = HistogramBinSpacing.Linear;

        public double MinimumValue => 0.0;

        public double MaximumValue => 1.0;

        public double MinimumHistogramBin { get; set; }

        public double MaximumHistogramBin { get; set; }

        public IEnumerable<IHistogramData> GetHistogramRows(string projectName, string tilesetName)
        {
            // Every result key must be present in the reporting groups, or both the sort and the
            // row naming fail on lookup.
            var entries = _report.SourceData.SecondaryList.ReportingGroups;
            return _report.Results[_reportType]
                .OrderBy(o => entries[o.Key].Name)
                .Select(o => new HistogramRow(new[] { projectName, tilesetName, entries[o.Key].Name }, o.Value))
                .ToList();
        }

        private class HistogramRow : IHistogramData
        {
            /// <summary>
            /// The report's histogram is passed as given, so the row's bins are whatever the report
            /// computed.
            /// </summary>
            public HistogramRow(ICollection<string> headerColumns, HistogramNonLinear data)
            {
                HeaderColumns = headerColumns;
                Data = data;
            }

            public ICollection<string> HeaderColumns { get; }

            public HistogramNonLinear Data { get; }
        }
    }
}
