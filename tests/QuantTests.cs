using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The element quantification of a classified measurement (023): the sum spectrum per phase
    /// (MeasurementSumSpectrumReanalyser, MeasurementQuantService) and the long-count grains (LongCountGrainQuantService).
    /// </summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class QuantTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quant-" + Guid.NewGuid().ToString("N"));
        private readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public QuantTests()
        {
            // The analysis reads its quantification settings from the program's settings file.
            Directory.CreateDirectory(Path.Combine(_dir, "data", "Brimerel Scientific Nanomin"));
            File.WriteAllText(Path.Combine(_dir, "data", "Brimerel Scientific Nanomin", "appsettings.json"), "{}");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// An 8 x 8 measurement (upper half quartz, lower half hematite) classified against a recipe of both;
        /// the points numbered in LONGPOINTS are long-count acquisitions. Returns the reference database, project and tile set.
        /// </summary>
        private string[] ClassifiedMeasurement(params string[] longPoints)
        {
            var reference = Path.Combine(_dir, "ref.db");
            var quartz = Path.Combine(_dir, "qz.msa");
            var hematite = Path.Combine(_dir, "hm.msa");
            var project = Path.Combine(_dir, "m", "s.mapsproj");
            ReportsMeasurement.Run("mineral-synthesize", reference, "Si=46.74,O=53.26", quartz);
            ReportsMeasurement.Run("mineral-synthesize", reference, "Fe=69.94,O=30.06", hematite);
            ReportsMeasurement.Run("recipe-load", reference, "Sand", "Quartz", "Hematite");
            var make = new[] { "measurement-make", project }.Concat(Enumerable.Repeat(quartz, 32)).Concat(Enumerable.Repeat(hematite, 32)).Concat(new[] { "--width", "8" }).Concat(longPoints);
            var tileSet = ReportsMeasurement.Run(make.ToArray()).Last().Split(' ')[2];
            ReportsMeasurement.Run("measurement-classify", reference, project, tileSet, "Sand");
            return new[] { reference, project, tileSet };
        }

        internal static double Percent(string line, string element) =>
            double.Parse(line.Split(new[] { ": ", ", " }, StringSplitOptions.None).Single(p => p.StartsWith(element + " ")).Split(' ')[1].TrimEnd('%'), CultureInfo.InvariantCulture);

        [Fact]
        public void EachPhaseIsQuantifiedFromItsSumSpectrumAndStored()
        {
            var measurement = ClassifiedMeasurement();

            // Run twice: the quantification replaces the stored assays, it does not delete them.
            ReportsMeasurement.Run(new[] { "measurement-quant" }.Concat(measurement).ToArray());
            var assays = ReportsMeasurement.Run(new[] { "measurement-quant" }.Concat(measurement).ToArray());

            var quartz = assays.Single(l => l.StartsWith("Quartz: "));
            Assert.Equal(46.74, Percent(quartz, "Si"), 0.1);
            Assert.Equal(53.26, Percent(quartz, "O"), 0.1);
            var hematite = assays.Single(l => l.StartsWith("Hematite: "));
            Assert.Equal(69.94, Percent(hematite, "Fe"), 0.1);
            Assert.Equal(30.06, Percent(hematite, "O"), 0.1);
        }

        [Fact]
        public void LongAcquisitionGrainsAreQuantifiedFromTheirFusedXrays()
        {
            // One long-count point in the quartz half, one in the hematite half.
            var measurement = ClassifiedMeasurement("--long", "9,50");

            // Run twice: the quantification replaces the grains' stored one.
            ReportsMeasurement.Run(new[] { "grain-quant" }.Concat(measurement).ToArray());
            var quants = ReportsMeasurement.Run(new[] { "grain-quant" }.Concat(measurement).ToArray());

            Assert.Equal("long-acquisition grains 2 of 2", quants[0]);
            var quartz = quants.Single(l => l.Contains("(Quartz)"));
            Assert.Equal(new[] { "O", "Si" }, quartz.Split(new[] { ": " }, StringSplitOptions.None)[1].Split(new[] { ", " }, StringSplitOptions.None).Select(e => e.Split(' ')[0]));
            // The grain's spectrum quantified against the recipe's quartz standard.
            Assert.Equal(46.74, Percent(quartz, "Si"), 0.5);
            Assert.Equal(53.26, Percent(quartz, "O"), 0.5);
            var hematite = quants.Single(l => l.Contains("(Hematite)"));
            Assert.Equal(69.94, Percent(hematite, "Fe"), 0.7);
            Assert.Equal(30.06, Percent(hematite, "O"), 0.7);
        }
    }
}
