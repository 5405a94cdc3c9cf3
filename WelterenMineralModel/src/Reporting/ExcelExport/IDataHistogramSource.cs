/*
 * Declares what an Excel export uses to build size-distribution histograms: the bin-style and
 * size-metric choices, a source that exposes header, value range, bin count and spacing, the
 * histogram data for each row, and where a chart series finds its columns.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using static Rendario.Applications.WelterenMineral.Utils.Collections.ArrayFactory;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    public enum SizeDistributionBinStyle
    {
        CALC_METHOD_4SQRT2,
        CALC_METHOD_SQRT2,
        CALC_METHOD_ALTSQRT2,
        DynamicLogSpaced
    };

    public enum ExportSizeDistributionMetric
    {
        PixelArea,
        EquivalentCircle,
        EquivalentEllipse,
        LongAxis
    };

    public interface IDataHistogramSource
    {
        List<string> HeaderRow { get; }

        int NumHistogramHeaderColumns { get; }

        int HistogramSeriesNameColumn { get; }

        /// <summary>
        /// Bin count, spacing and the bin bounds can be set, but MinimumValue and MaximumValue are
        /// read-only.
        /// </summary>
        int HistogramBins { get; set; }

        HistogramBinSpacing Spacing { get; set; }

        double MinimumValue { get; }

        double MaximumValue { get; }

        double MinimumHistogramBin { get; set; }

        double MaximumHistogramBin { get; set; }

        IEnumerable<IHistogramData> GetHistogramRows(string projectName, string tilesetName);
    }

    public interface IExcelColumnSeriesDataSource
    {
        /// <summary>
        /// This is nullable, unlike the other column indices, so a chart source may have no series
        /// column.
        /// </summary>
        int? SeriesColumnIndex { get; }

        int XColumnIndex { get; }

        int CumulativeYColumnIndex { get; }

        int SampleColumnIndex { get; }
    }

    public interface IHistogramData
    {
        ICollection<string> HeaderColumns { get; }

        HistogramNonLinear Data { get; }
    }
}
