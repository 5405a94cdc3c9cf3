using System.Collections.Generic;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// Where a denormalised report went in the workbook: its sheet, the column layout (1-based
    /// columns) that series and charts are read from, and the range of X values written.
    /// </summary>
    public class DenormalisedReportSummary : IExcelColumnSeriesDataSource
    {
        public int SourceWorksheetIndex { get; set; }

        public List<string> ColumnHeaders { get; set; }

        public int SampleColumnIndex { get; set; }

        public int? SeriesColumnIndex { get; set; }

        public int? TilesetColumnIndex { get; set; }

        public int? MineralColumnIndex { get; set; }

        public int XColumnIndex { get; set; }

        public int NonCumulativeYColumn { get; set; }

        public int CumulativeYColumnIndex { get; set; }

        /// <summary>
        /// Infinite until the first X value is recorded.
        /// </summary>
        public double MinimumValue { get; private set; } = double.PositiveInfinity;

        public double MaximumValue { get; private set; } = double.NegativeInfinity;

        /// <summary>
        /// Widens the range to take in the value.
        /// </summary>
        public void UpdateRange(double value)
        {
            if (value < MinimumValue)
            {
                MinimumValue = value;
            }
            if (value > MaximumValue)
            {
                MaximumValue = value;
            }
        }
    }
}
