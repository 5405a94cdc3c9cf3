using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using Host;
using ImageProcessing.ParticleProcessing.EdgeParticles;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using WelterenMineralModel;
using WelterenMineralModel.Classification;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The classification of a measurement (023 MeasurementAnalyser, DataLoader) and the newer measurement database
    /// it reads and writes.
    /// </summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class AnalyserTests2 : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "analyser2-" + Guid.NewGuid().ToString("N"));

        public AnalyserTests2()
        {
            Directory.CreateDirectory(_dir);
            VerbsDatabase.UseSQLite();
        }

        public void Dispose()
        {
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void MeasurementIsClassifiedAgainstARecipeStoredAndLoadedBack()
        {
            // The analysis reads its quantification settings from the program's settings file.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
            try
            {
                Directory.CreateDirectory(Path.Combine(_dir, "data", "Brimerel Scientific Nanomin"));
                File.WriteAllText(Path.Combine(_dir, "data", "Brimerel Scientific Nanomin", "appsettings.json"), "{}");
                var reference = Path.Combine(_dir, "ref.db");
                var quartz = Path.Combine(_dir, "qz.msa");
                var hematite = Path.Combine(_dir, "hm.msa");
                var project = Path.Combine(_dir, "m", "s.mapsproj");
                ReportsMeasurement.Run("mineral-synthesize", reference, "Si=46.74,O=53.26", quartz);
                ReportsMeasurement.Run("mineral-synthesize", reference, "Fe=69.94,O=30.06", hematite);
                ReportsMeasurement.Run("recipe-load", reference, "Sand", "Quartz", "Hematite");
                // An 8 x 8 measurement: its upper half quartz, its lower half hematite.
                var make = new[] { "measurement-make", project }.Concat(Enumerable.Repeat(quartz, 32)).Concat(Enumerable.Repeat(hematite, 32)).Concat(new[] { "--width", "8" });
                var tileSet = ReportsMeasurement.Run(make.ToArray()).Last().Split(' ')[2];

                Assert.Equal(new[] { "cancelled: classification ended, pending cancel True", "classified with no recipe", "particles 0, grains 0, sum spectra 0", "element concentrations 0 of 0 points" },
                    ReportsMeasurement.Run("measurement-classify", reference, project, tileSet, "Sand", "--cancel"));
                Assert.Equal(new[] { "not loaded: The data is not available" }, ReportsMeasurement.Run("measurement-load", reference, project, tileSet));

                Assert.Equal(new[] { "classified with Sand", "  Hematite: 32 points", "  Quartz: 32 points", "particles 1, grains 2, sum spectra 2", "element concentrations 128 of 64 points" },
                    ReportsMeasurement.Run("measurement-classify", reference, project, tileSet, "Sand"));
                var loaded = ReportsMeasurement.Run("measurement-load", reference, project, tileSet);
                Assert.Contains("recipe Sand, 8 x 8 pixels", loaded);
                Assert.Contains("  Quartz", loaded);
                Assert.Contains("  Hematite", loaded);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }

        [Fact]
        public void MeasuredPointsAreLinkedToTheParticleWhoseBrightPixelHoldsThem()
        {
            var factory = VerbsDatabase.MeasurementFactory(Path.Combine(_dir, "XRayData.db"), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            factory.MigrateToLatest();
            var tileSetId = Guid.NewGuid();
            var size = new Size(3, 1);
            using (var context = factory.Connect(DbConnectMode.Write))
            {
                var tileSet = new TileSet(tileSetId, new SystemConfiguration("Teneo", "XFlash 6 Series", 15), 1.0, 0.13, 1.0, 50, 1, 1, 3, 1, 3, 3, 1) { MeasurementMode = TileSet.MeasurementModes.Grid };
                tileSet.StitchInformation = new StitchInformation(size, new[] { new StitchInformation.Tile(Point.Empty, Point.Empty, size) });
                context.TileSets.Add(tileSet);
                for (var x = 0; x < 3; x++)
                {
                    context.MeasuredPoints.Add(MeasuredPoint.CreateNew(tileSetId, Point.Empty, new Point(x, 0), new Rectangle(x, 0, 1, 1), null, null, x, 1, 1));
                }
                context.SaveChanges();
            }

            // A particle over the first two pixels: in its mask both, but the second's grey level is background.
            var fragment = new ParticleFragment(new Rectangle(0, 0, 2, 1), new byte[,,] { { { 255 }, { 255 } } }, new byte[,,] { { { 200 }, { 20 } } }, new Point[0]);
            var particle = new Particle(tileSetId, new Rectangle(0, 0, 2, 1), new[] { fragment }.ToList());

            new MeasuredPointParticleBuilder(factory, tileSetId).GenerateAndSave(new[] { particle }, new NullProgressDisplay(), true);

            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                var points = context.MeasuredPoints.ToList().ToDictionary(p => p.Id, p => p.PositionX);
                var lookup = context.MeasuredPointParticleLookup.ToList().ToDictionary(l => points[l.MeasuredPointId], l => l.ParticleId);
                Assert.Equal(particle.Id, lookup[0]);
                Assert.Null(lookup[1]);
                Assert.Null(lookup[2]);
            }
        }

        [Fact]
        public void OnlyParticlesReachingTheAcquiredAreasSidesAreEdgeParticles()
        {
            var size = new Size(10, 10);
            var calculator = new EdgeParticleCalculator(new StitchInformation(size, new[] { new StitchInformation.Tile(Point.Empty, Point.Empty, size) }));

            Assert.False(calculator.IsEdgeParticle(new Particle(Guid.NewGuid(), new Rectangle(1, 1, 8, 8), new ParticleFragment[0].ToList())));
            Assert.True(calculator.IsEdgeParticle(new Particle(Guid.NewGuid(), new Rectangle(2, 2, 8, 3), new ParticleFragment[0].ToList())));
            Assert.True(calculator.IsEdgeParticle(new Particle(Guid.NewGuid(), new Rectangle(0, 4, 2, 2), new ParticleFragment[0].ToList())));
        }
    }
}
