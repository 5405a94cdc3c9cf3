/*
 * Turns a set of mineral grains into spreadsheet rows for a grain size distribution export, one
 * row per grain. The constructor sorts the grains by mineral name and then by the chosen size
 * metric, ascending, and records which column holds that size. GetAllRows builds one row per grain
 * with its two weight-percent cells left as NaN. BuildGrainStatistics then walks each contiguous
 * run of rows with the same sample and mineral, filling in each grain's share of the run's weight
 * and the running cumulative share. The column properties return header positions offset by one
 * from the zero-based Headers index, for use as X, Y, mineral, series and tileset columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    public class GrainMorphologyDenormalisedSource : MorphologySizeDistributionBase, IDataGridDenormalisedXYSource
    {
        /// <summary>
        /// Sorted by mineral name, then ascending by the size metric given to the constructor.
        /// BuildGrainStatistics depends on this order so that all grains of one mineral sit in one
        /// contiguous block, smallest first.
        /// </summary>
        public GrainMineralArea[] Grains { get; }

        public IList<ColumnHeader> ColumnHeaders => Headers;

        public GrainMorphologyDenormalisedSource(IEnumerable<GrainMineralArea> grains, ExportSizeDistributionMetric sizeMetric)
        {
            // Index of the size column used as X. GetSizeColumn and SizeSortFunc receive the same
            // metric, so the sort key and this column describe the same measurement.
            _sizeColumn = GetSizeColumn(sizeMetric, areaColumn, ecdColumn, eedColumn, longAxisColumn);
            Grains = grains
                .OrderBy(g => g.MineralName)
                .ThenBy(SizeSortFunc<GrainMineralArea>(sizeMetric))
                .ToArray();
        }

        public List<IDenseRow> GetAllRows(string projectName, string tilesetName, string excelExportFilename, bool unused)
        {
            // GetSeriesDescription is an extension on the project name, and its result is written
            // as the sample name of every row. Within one call all rows therefore share a sample,
            // so the grouping below is in effect by mineral.
            var sampleName = projectName.GetSeriesDescription(tilesetName);
            var denseReport = BuildDenseReport(projectName, tilesetName, sampleName, excelExportFilename);

            BuildGrainStatistics(denseReport);

            return denseReport.Cast<IDenseRow>().ToList();
        }

        /// <summary>
        /// Fills WeightPercent and CumulativeWeightPercentPassing on each row in place. Both are
        /// fractions of the block total and are not multiplied by 100. Example: a mineral block
        /// with grain weights 1 and 3 has a total of 4, so the first row gets 0.25 and 0.25 and the
        /// second gets 0.75 and 1.0.
        /// </summary>
        private static void BuildGrainStatistics(List<GrainMineralSizeRow> denseReport)
        {
            for (var i = 0; i < denseReport.Count(); i++)
            {
                var j = i;

                var totalWeightForMineralInSheat = denseReport[i].GrainWeight;
                // Advances j until it reaches the first row of a different sample or mineral, or
                // the end of the list, and sums the weights along the way. Afterwards rows i to
                // j-1 form one block.
                for (j = j + 1; j < denseReport.Count; j++)
                {
                    if (!denseReport[i].IsSameSampleAndMineral(denseReport[j])) break;

                    totalWeightForMineralInSheat += denseReport[j].GrainWeight;
                }

                var cumulativeWeightPercent = 0.0;
                for (var z = i; z < j; z++)
                {
                    var grainWeight = denseReport[z].GrainWeight;
                    cumulativeWeightPercent += grainWeight;

                    var weightPercent = grainWeight / totalWeightForMineralInSheat;
                    var cumulativeWeightPercentForGrain = cumulativeWeightPercent / totalWeightForMineralInSheat;

                    // A block whose weights total zero gives 0/0 = NaN. Those cells are written as
                    // 0 so they do not stay NaN.
                    if (double.IsNaN(weightPercent)) weightPercent = 0.0;
                    if (double.IsNaN(cumulativeWeightPercentForGrain)) cumulativeWeightPercentForGrain = 0.0;

                    denseReport[z].WeightPercent = weightPercent;
                    denseReport[z].CumulativeWeightPercentPassing = cumulativeWeightPercentForGrain;
                }

                // Jumps to the last row of the block. The loop increment then starts the next
                // block at j, so the outer loop visits each block once.
                i = j - 1;
            }
        }

        private List<GrainMineralSizeRow> BuildDenseReport(string projectName, string tilesetName, string sampleName, string excelExportFilename)
        {
            return Grains.Select(g => new GrainMineralSizeRow(projectName, tilesetName, sampleName, g, excelExportFilename)).ToList();
        }

        /// <summary>
        /// Header indices plus one. MineralColumn and SeriesNameColumn both point at the Mineral
        /// header, because seriesNameColumn is looked up by MineralColumnName.
        /// </summary>
        public int XColumn => 1 + _sizeColumn;
        public int? MineralColumn => 1 + seriesNameColumn;
        public int CumulativeYColumn => 1 + percentPassingColumn;
        public int NonCumulativeYColumn => 1 + grainWeightPercentColumn;
        public int? SeriesNameColumn => 1 + seriesNameColumn;
        public int? TilesetColumn => 1 + tilesetColumn;

        private readonly int _sizeColumn;

        /// <summary>
        /// One spreadsheet row, backed by a list of boxed values in exactly the Headers order. The
        /// typed properties read and write that list through the header indices found at type
        /// initialisation.
        /// </summary>
        public class GrainMineralSizeRow : IDenseRow
        {
            public GrainMineralSizeRow(string projectName, string tilesetName, string sampleName, GrainMineralArea mineralGrain, string excelExportFilename)
            {
                // The stage centroids are stored as strings in exponent form with 17 digits after
                // the point, using the current culture. The two NaN cells are placeholders that
                // BuildGrainStatistics replaces.
                Columns = new List<object> {
                    projectName,
                    tilesetName,
                    sampleName,
                    mineralGrain.ParticleId.AsHexSqlReady(),
                    mineralGrain.GrainId.AsHexSqlReady(),
                    mineralGrain.MineralName,
                    mineralGrain.X,
                    mineralGrain.Y,
                    mineralGrain.Width,
                    mineralGrain.Height,
                    mineralGrain.StageCentroidX.ToString("e17", CultureInfo.CurrentCulture),
                    mineralGrain.StageCentroidY.ToString("e17", CultureInfo.CurrentCulture),
                    mineralGrain.PixelAreaIncludingInternalPorosityMicronsSquared,
                    mineralGrain.EquivalentCircleDiameter,
                    mineralGrain.EquivalentEllipseMinorAxis,
                    mineralGrain.LongAxis,
                    mineralGrain.GreensArea,
                    mineralGrain.EquivalentSphericalDiameter,
                    mineralGrain.PerimeterLengthMicrons,
                    mineralGrain.Weight,
                    double.NaN, // % by weight
                    double.NaN, // cumulative % by weight
                    mineralGrain.GetSpectrumFilename(excelExportFilename)
                };

                // Only the count is compared, so any reordering of the values must be matched by
                // the same reordering of Headers.
                if (Columns.Count != Headers.Length)
                    throw new Exception("GrainMineralSizeRow: Inconsistent column ordering detected in report");
            }

            public string SampleName => Columns[sampleNameColumn] as string;

            public string MineralName => Columns[seriesNameColumn] as string;

            public double CumulativeWeightPercentPassing
            {
                // Unboxing cast, which throws InvalidCastException if the cell holds anything
                // other than a double.
                get => (double)(Columns[percentPassingColumn]);
                set => Columns[percentPassingColumn] = value;
            }

            public double WeightPercent
            {
                get => (double)(Columns[grainWeightPercentColumn]);
                set => Columns[grainWeightPercentColumn] = value;
            }

            public List<object> Columns { get; private set; }

            public double GrainWeight => (double)Columns[grainWeightColumn];

            public override string ToString()
            {

                return $"{MineralName}: ({GrainWeight}:{CumulativeWeightPercentPassing}";
            }

            /// <summary>
            /// Uses ordinal string equality on both names; a null name matches only another null.
            /// </summary>
            public bool IsSameSampleAndMineral(GrainMineralSizeRow otherGrain)
            {
                return MineralName == otherGrain.MineralName && SampleName == otherGrain.SampleName;
            }
        }

        /// <summary>
        /// A grain-level area record that adds grain and mineral identity and an optional spectrum.
        /// A non-null spectrum marks the grain as long count.
        /// </summary>
        public class GrainMineralArea : ParticleMorphologyDenormalisedSource.ParticleReportArea
        {
            public GrainMineralArea(Point[] perimeter, string sumSpectrumFileExtension, EmsSpectrum emsSpectrum = null) : base(perimeter)
            {
                LongCountSpectrum = emsSpectrum;
                this.sumSpectrumFileExtension = sumSpectrumFileExtension;
            }

            public Guid GrainId { get; set; }

            public SolidSolutionCompositionalRangeId Mineral { get; set; }

            public string MineralName { get; set; }

            public string TilesetDescription { get; set; }

            public bool IsLongCount => LongCountSpectrum != null;

            public EmsSpectrum LongCountSpectrum { get; set; }

            private readonly string sumSpectrumFileExtension;

            /// <summary>
            /// Returns an empty string for a grain without a spectrum. Otherwise, for export file
            /// C:\out\report.xlsx, mineral Quartz and tileset T1, the path is
            /// C:\out\report\spectra\Quartz\Quartz_T1_ followed by the grain id in hex and the
            /// extension.
            /// </summary>
            public string GetSpectrumFilename(string excelExportFilename)
            {
                if (!IsLongCount) return string.Empty;

                var directory = Path.GetDirectoryName(excelExportFilename);
                // The backslashes are literal, so this subpath is built with Windows separators.
                var bonusDirectory = Path.GetFileNameWithoutExtension(excelExportFilename) + @"\spectra\" + MineralName;
                var filename = Path.Combine(directory, bonusDirectory, DefaultSpectrumExportFilename);

                return filename;
            }

            private string DefaultSpectrumExportFilename => $"{MineralName}_{TilesetDescription}_" + GrainId.AsHexString() + sumSpectrumFileExtension;
        }

        private static string TilesetName => "Tileset Name";
        private static string ExcelSeriesName => "SeriesName";
        private static string MineralColumnName => "Mineral";
        private static string PixelAreaColumn => "PixelArea (um^2)";
        private static string LongAxisColumn => "Long Axis (um)";
        private static string EquivalentCircleColumn => "Equivalent Circle Diameter (um)";
        private static string EquivalentEllipseColumn => "Equivalent Ellipse Minor Axis (um)";
        private static string PercentPassingColumn => "Cumulative Weight%";
        private static string GrainWeightPercent => "Weight%";
        private static string GrainWeight => "Grain Weight";
        public static string LongcountSpectrumColumn => "Filename";

        /// <summary>
        /// Fixes the column order and types for every GrainMineralSizeRow. The static index fields
        /// below are computed from this array.
        /// </summary>
        private static ColumnHeader[] Headers = new[]
        {
            new ColumnHeader("Project Name", ColumnType.String),
            new ColumnHeader(TilesetName, ColumnType.String),
            new ColumnHeader(ExcelSeriesName, ColumnType.String),
            new ColumnHeader("Particle ID", ColumnType.String),
            new ColumnHeader("Grain ID", ColumnType.String),
            new ColumnHeader(MineralColumnName, ColumnType.String),
            new ColumnHeader("X", ColumnType.Long),
            new ColumnHeader("Y", ColumnType.Long),
            new ColumnHeader("Width", ColumnType.Long),
            new ColumnHeader("Height", ColumnType.Long),
            new ColumnHeader("StageCentroidX", ColumnType.Scientific),
            new ColumnHeader("StageCentroidY", ColumnType.Scientific),
            new ColumnHeader(PixelAreaColumn, ColumnType.Double),
            new ColumnHeader(EquivalentCircleColumn, ColumnType.Double),
            new ColumnHeader(EquivalentEllipseColumn, ColumnType.Double),
            new ColumnHeader(LongAxisColumn, ColumnType.Double),
            new ColumnHeader("Greens Area", ColumnType.Double),
            new ColumnHeader("ESD", ColumnType.Double),
            new ColumnHeader("Perimeter", ColumnType.Double),
            new ColumnHeader(GrainWeight, ColumnType.Double),
            new ColumnHeader(GrainWeightPercent, ColumnType.Double),
            new ColumnHeader(PercentPassingColumn, ColumnType.Percentage),
            new ColumnHeader(LongcountSpectrumColumn, ColumnType.String),
        };

        /// <summary>
        /// Static initialisers run in declaration order, so these lookups must stay below Headers.
        /// A name missing from Headers throws KeyNotFoundException during type initialisation.
        /// sampleNameColumn resolves to the SeriesName header and seriesNameColumn to the Mineral
        /// header.
        /// </summary>
        private static readonly int sampleNameColumn = FindHeaderColumn(Headers, ExcelSeriesName);
        private static readonly int seriesNameColumn = FindHeaderColumn(Headers, MineralColumnName);
        private static readonly int areaColumn = FindHeaderColumn(Headers, PixelAreaColumn);
        private static readonly int ecdColumn = FindHeaderColumn(Headers, EquivalentCircleColumn);
        private static readonly int eedColumn = FindHeaderColumn(Headers, EquivalentEllipseColumn);
        private static readonly int longAxisColumn = FindHeaderColumn(Headers, LongAxisColumn);
        private static readonly int percentPassingColumn = FindHeaderColumn(Headers, PercentPassingColumn);
        private static readonly int tilesetColumn = FindHeaderColumn(Headers, TilesetName);
        private static readonly int grainWeightColumn = FindHeaderColumn(Headers, GrainWeight);
        private static readonly int grainWeightPercentColumn = FindHeaderColumn(Headers, GrainWeightPercent);

    }
}
