/*
 * Turns a set of particle measurements into flat spreadsheet rows, one per particle, using the
 * fixed column layout in Headers. The constructor sorts the particles by the chosen size metric
 * and records which column holds that size. GetAllRows then builds a ParticleSizeRow per particle
 * and fills in each row's weight fraction and running cumulative weight fraction. The
 * column-number properties tell the writer which columns hold the series name, the size (X) and
 * the cumulative or non-cumulative weight (Y).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using WelterenMineralModel.ExcelIO;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// Supplies the header layout, the rows and the X/Y column numbers that a denormalised XY data
    /// grid needs.
    /// </summary>
    public class ParticleMorphologyDenormalisedSource : MorphologySizeDistributionBase, IDataGridDenormalisedXYSource
    {
        /// <summary>
        /// Zero-based position of the size column chosen for the X axis, set once in the
        /// constructor.
        /// </summary>
        private readonly int _sizeColumn;

        /// <summary>
        /// Builds a denormalised source of report data.
        /// </summary>
        public ParticleMorphologyDenormalisedSource(IEnumerable<ParticleReportArea> particles, ExportSizeDistributionMetric sizeMetric)
        {
            // Picks one of the area, circle, ellipse or long-axis column positions for sizeMetric;
            // the sort below takes the same metric.
            _sizeColumn = GetSizeColumn(sizeMetric, areaColumn, ecdColumn, eedColumn, longAxisColumn);
            // OrderBy sorts ascending and is materialised once, so every GetAllRows call produces
            // rows in this order, and the cumulative weights follow it.
            Particles = particles.OrderBy(SizeSortFunc<ParticleReportArea>(sizeMetric)).ToArray();
        }
        
        #region Column headers
        const string MapsProjectName = "Maps Project";
        const string TilesetName = "Tileset Name";
        const string ExcelSeriesName = "SeriesName";
        const string MineralColumnName = "Mineral";
        const string PixelAreaColumn = "Pixel Area (um^2)";
        const string LongAxisColumn = "Long Axis (um)";
        const string EquivalentCircleColumn = "Equivalent Circle Diameter (um)";
        const string EquivalentEllipseColumn = "Equivalent Ellipse Minor Axis (um)";
        const string CumulativeWeightPercent = "Cumulative Weight%";
        const string ParticleWeight = "Particle Weight";
        const string ParticleWeightPercent = "Weight%";

        /// <summary>
        /// Column order here must match the value order in ParticleSizeRow's constructor, because
        /// each row is a plain positional list.
        /// </summary>
        static readonly ColumnHeader[] Headers =
        {
            new ColumnHeader(MapsProjectName, ColumnType.String),
            new ColumnHeader(TilesetName, ColumnType.String),
            new ColumnHeader(ExcelSeriesName, ColumnType.String),
            new ColumnHeader("Particle ID", ColumnType.String),
            new ColumnHeader("X" , ColumnType.Long),
            new ColumnHeader("Y" , ColumnType.Long),
            new ColumnHeader("Width" , ColumnType.Long),
            new ColumnHeader("Height" , ColumnType.Long),
            new ColumnHeader("StageCentroidX" , ColumnType.Scientific),
            new ColumnHeader("StageCentroidY" , ColumnType.Scientific),
            new ColumnHeader(PixelAreaColumn , ColumnType.Double),
            new ColumnHeader(EquivalentCircleColumn, ColumnType.Double),
            new ColumnHeader(EquivalentEllipseColumn, ColumnType.Double),
            new ColumnHeader(LongAxisColumn, ColumnType.Double),
            new ColumnHeader("Greens Area", ColumnType.Double),
            new ColumnHeader("ESD", ColumnType.Double),
            new ColumnHeader("Perimeter", ColumnType.Double),
            new ColumnHeader(ParticleWeight, ColumnType.Double),
            new ColumnHeader(ParticleWeightPercent, ColumnType.Double),
            new ColumnHeader(CumulativeWeightPercent, ColumnType.Percentage),
        };

        /// <summary>
        /// Static initialisers run in textual order, so these lookups rely on Headers being
        /// declared above them; each is a zero-based position into Headers and into every row's
        /// Columns.
        /// </summary>
        private static readonly int seriesColumn = FindHeaderColumn(Headers, ExcelSeriesName);
        private static readonly int areaColumn = FindHeaderColumn(Headers, PixelAreaColumn);
        private static readonly int ecdColumn = FindHeaderColumn(Headers, EquivalentCircleColumn);
        private static readonly int eedColumn = FindHeaderColumn(Headers, EquivalentEllipseColumn);
        private static readonly int longAxisColumn = FindHeaderColumn(Headers, LongAxisColumn);
        private static readonly int particleWeightPercent = FindHeaderColumn(Headers, ParticleWeightPercent);
        private static readonly int percentPassingColumn = FindHeaderColumn(Headers, CumulativeWeightPercent);
        private static readonly int tilesetColumn = FindHeaderColumn(Headers, TilesetName);
        private static readonly int weightColumn = FindHeaderColumn(Headers, ParticleWeight);
        private static readonly int sampleNameColumn = FindHeaderColumn(Headers, MapsProjectName);
        #endregion Column headers

        /// <summary>
        /// Adds 1 to turn zero-based positions into one-based column numbers, e.g. the series name
        /// at position 2 becomes column 3.
        /// </summary>
        public int? SeriesNameColumn => 1 + seriesColumn;
        public int XColumn => 1 + _sizeColumn;
        public int CumulativeYColumn => 1 + percentPassingColumn;
        public int NonCumulativeYColumn => 1 + particleWeightPercent;
        public int? TilesetColumn => 1 + tilesetColumn;
        /// <summary>
        /// This layout has no mineral column.
        /// </summary>
        public int? MineralColumn => null;
        /// <summary>
        /// Sorted ascending by the size metric in the constructor.
        /// </summary>
        public ParticleReportArea[] Particles { get; }
        public IList<ColumnHeader> ColumnHeaders => Headers;

        /// <summary>
        /// Source row - used if we are constructing a denormalised report from a basic set of classified particle statistics.
        /// </summary>
        public class ParticleSizeRow : IDenseRow
        {
            public override string ToString()
            {
                return $"({ParticleWeight}:{CumulativeWeightPercentPassing}";
            }

            public ParticleSizeRow(string projectName, string tilesetName, string excelSeriesName, ParticleReportArea p)
            {
                // The last two NaN slots are the Weight% and Cumulative Weight% columns, which
                // stay NaN until BuildParticleWeightStatistics fills them.
                Columns = new List<object> //Important: This is the linear order to put all the column values in to.
                {
                    projectName,
                    tilesetName,
                    excelSeriesName,
                    p.ParticleId.AsHexSqlReady(),
                    p.X,
                    p.Y,
                    p.Width,
                    p.Height,
                    p.StageCentroidX,
                    p.StageCentroidY,
                    p.PixelAreaIncludingInternalPorosityMicronsSquared,
                    p.EquivalentCircleDiameter,
                    p.EquivalentEllipseMinorAxis,
                    p.LongAxis,
                    p.GreensArea,
                    p.EquivalentSphericalDiameter,
                    p.PerimeterLengthMicrons,
                    p.Weight,
                    double.NaN,
                    double.NaN,
                };
                // Only the count is compared with Headers, so the values must also be kept in the
                // same order by hand.
                if (Columns.Count != Headers.Length)
                {
                    throw new Exception("ParticleSizeRow: Inconsistent column ordering detected in report");
                }
            }

            /// <summary>
            /// Unboxes the stored Weight, so this slot must hold a double; the same holds for the
            /// two settable properties below.
            /// </summary>
            public double ParticleWeight => (double)Columns[weightColumn];
            /// <summary>
            /// Reads the project name slot, which decides sample membership in
            /// IsOtherParticleInSameSample.
            /// </summary>
            public string SampleName => Columns[sampleNameColumn].ToString();

            /// <summary>
            /// Fraction of the run's total weight up to and including this row, not multiplied by
            /// 100.
            /// </summary>
            public double CumulativeWeightPercentPassing
            {
                get => (double)Columns[percentPassingColumn];
                set => Columns[percentPassingColumn] = value;
            }

            public double WeightPercent
            {
                get => (double)Columns[particleWeightPercent];
                set => Columns[particleWeightPercent] = value;
            }

            public List<object> Columns { get; private set; }

            /// <summary>
            /// Compares project names only; tileset and series name play no part.
            /// </summary>
            public bool IsOtherParticleInSameSample(ParticleSizeRow otherRow)
            {
                return this.SampleName == otherRow.SampleName;
            }
        }

        /// <summary>
        /// The last two parameters are ignored. The series name column gets the
        /// GetSeriesDescription result, while grouping uses projectName, so all rows from one call
        /// form a single group.
        /// </summary>
        public List<IDenseRow> GetAllRows(string projectName, string tilesetName, string unused1, bool unused2)
        {
            var sampleName = projectName.GetSeriesDescription(tilesetName);

            // Project report onto denormalised form.
            var denseReport = BuildDenseReport(projectName, tilesetName, sampleName);

            // Update the normalisation once the data is populated, and apply normalised results.
            BuildParticleWeightStatistics(denseReport);

            return denseReport.Cast<IDenseRow>().ToList();
        }

        /// <summary>
        /// Splits the list into runs of adjacent rows with the same SampleName and normalises each
        /// run on its own. For weights 2, 3 and 5 the sum is 10, WeightPercent becomes 0.2, 0.3 and
        /// 0.5, and the cumulative value becomes 0.2, 0.5 and 1.0. A run whose weights sum to zero
        /// gets NaN in both columns. An empty list skips the loop.
        /// </summary>
        private void BuildParticleWeightStatistics(List<ParticleSizeRow> denseReport)
        {
            // Update the normalisation once the data is populated, and apply normalised results.
            for (int i = 0; i < denseReport.Count; i++)
            {
                var j = i;
                double sum = denseReport[i].ParticleWeight;
                j++;
                // Moves j past each following row of the same sample, leaving j one past the end
                // of the run.
                while (j < denseReport.Count)
                {
                    if (!denseReport[i].IsOtherParticleInSameSample(denseReport[j]))
                    {
                        break;
                    }

                    sum += denseReport[j].ParticleWeight;
                    j++;
                }

                double cumulative = 0;
                // Rows keep their ascending size order, so each cumulative value covers this
                // particle and every earlier one in the run.
                for (var k = i; k < j; k++)
                {
                    double weight = denseReport[k].ParticleWeight;
                    cumulative += weight;
                    denseReport[k].WeightPercent = weight / sum;
                    denseReport[k].CumulativeWeightPercentPassing = cumulative / sum;
                }

                // Together with the loop's i++, this moves i to the first row of the next run.
                i = j - 1;
            }
        }

        /// <summary>
        /// Converts the particles into a set of raw rows (akin to tables) that will be written into a linear sheet.
        /// </summary>
        private List<ParticleSizeRow> BuildDenseReport(string projectName, string tilesetName, string sampleName)
        {
            // Project report onto denormalised form.
            return Particles
                .Select(p => new ParticleSizeRow(projectName, tilesetName, sampleName, p))
                .ToList();
        }

        /// <summary>
        /// Reflects the state of an individual particle.
        /// Holds particle area and metrics (no grey level data at this stage).
        /// </summary>
        public class ParticleReportArea
        {
            /// <summary>
            /// X and Y are the left and top of the perimeter's bounding box, and a null or empty
            /// perimeter gives an all-zero box. These four values are fixed here, while the other
            /// metrics are set after construction.
            /// </summary>
            public ParticleReportArea(Point[] perimeter)
            {
                if (perimeter != null && perimeter.Any())
                {
                    var bounds = perimeter.GetBounds();
                    X = bounds.Left;
                    Y = bounds.Top;
                    Width = bounds.Width;
                    Height = bounds.Height;
                }
                else
                {
                    X = Y = Width = Height = 0;
                }
            }


            /// <summary>
            /// Written to the Particle ID column through AsHexSqlReady.
            /// </summary>
            public Guid ParticleId { get; set; }
            public double StageCentroidX { get; set; }
            public double StageCentroidY { get; set; }
            public long X { get; }
            public long Y { get; }
            public long Width { get; }
            public long Height { get; }

            public double PixelAreaIncludingInternalPorosityMicronsSquared { get; set; }
            public double LongAxis { get; set; }
            public double EquivalentCircleDiameter { get; set; }
            public double EquivalentEllipseMinorAxis { get; set; }
            public double GreensArea { get; set; }
            public double EquivalentSphericalDiameter { get; set; }
            public double PerimeterLengthMicrons { get; set; }
            /// <summary>
            /// Summed per sample to produce the Weight% and cumulative columns.
            /// </summary>
            public double Weight { get; set; }
        }
    }
}
