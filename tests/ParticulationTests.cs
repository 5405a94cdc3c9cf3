using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Host;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.ParticleReading;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 023 post-processing through the engine's container (run in a child process): particulation
    /// (ParticulationRunner) and porosity (PorosityService) of a measurement made by the project's writers, whose BSE
    /// image holds an L-shaped particle with a dark hole and a bar.
    /// </summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class ParticulationTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "particulation-" + Guid.NewGuid().ToString("N"));
        private readonly string _project;
        private readonly string _tileSet;
        private readonly string _dataFolder;

        public ParticulationTests()
        {
            Directory.CreateDirectory(_dir);
            var quartz = Path.Combine(_dir, "quartz.msa");
            Run("mineral-synthesize", Path.Combine(_dir, "reference.db"), "Si=46.74,O=53.26", quartz);
            _project = Path.Combine(_dir, "sample.mapsproj");
            var made = Run("measurement-make", _project, quartz, quartz).Trim().Split(' ');
            _tileSet = made[2];
            _dataFolder = made[4].Replace('\\', '/');
            Directory.Delete(Path.Combine(_dataFolder, MapsBsePyramidInfo.BsePyramidFolder), true);
            // The L: a 10x4 arm on a 4x6 leg, with a 2x2 hole (grey 25) in the arm; the bar has no hole.
            Run("pyramid-write", Path.Combine(_dataFolder, MapsBsePyramidInfo.BsePyramidFolder), "40", "30",
                "0,0,40,30=0", "5,5,10,4=0.8", "5,9,4,6=0.8", "10,6,2,2=0.1", "25,10,8,12=0.6");
        }

        public void Dispose()
        {
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private static string Run(params string[] args)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(args));
                return output.ToString();
            }
            finally
            {
                Console.SetOut(previous);
            }
        }

        private static string Engine(params string[] args) => string.Join("\n", ReportsMeasurement.Run(args));

        private Particle[] StoredParticles()
        {
            var factories = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            return new ParticleReader(factories.Create(_dataFolder)).ReadAllParticlesAndDetachFromContext();
        }

        [Fact]
        public void ParticulationStoresOneParticlePerConnectedRegionAtOrAboveTheThreshold()
        {
            Assert.StartsWith("2 particles found, 2 stored", Engine("particulate", _project, _tileSet, "50"));
            var particles = StoredParticles().OrderBy(p => p.RegionBounds.X).ToArray();
            Assert.Equal(new[] { new System.Drawing.Rectangle(5, 5, 10, 10), new System.Drawing.Rectangle(25, 10, 8, 12) }, particles.Select(p => p.RegionBounds));
            // The hole counts in the particle's area (10x4 + 4x6 pixels of 1 micron).
            Assert.Equal(64, particles[0].PropertyData.PixelAreaIncludingInternalPorosity);

            // A higher threshold leaves only the brighter L, and the earlier particles are replaced.
            Assert.StartsWith("1 particles found, 1 stored", Engine("particulate", _project, _tileSet, "170"));
            Assert.Equal(new System.Drawing.Rectangle(5, 5, 10, 10), StoredParticles().Single().RegionBounds);
        }

        [Fact]
        public void PorosityOfAnAnalyticalSampleKeepsToTheOutlineWhileAMineralSampleTakesTheConvexHull()
        {
            Engine("particulate", _project, _tileSet, "50");
            var analytical = Engine("porosity", _project, _tileSet, "50", "Analytical");
            Assert.Contains("fragment at 5,5 size 10x10: 4 pore pixel(s) 10,6 11,6 10,7 11,7", analytical);
            // The dark background in the L's bend lies inside its convex hull.
            var mineral = Engine("porosity", _project, _tileSet, "50", "Mineral");
            var pores = int.Parse(mineral.Split('\n').Single(l => l.StartsWith("fragment at 5,5")).Split(':')[1].Trim().Split(' ')[0]);
            Assert.True(pores > 4, mineral);
            // Only pixels darker than the threshold are pores: the hole (grey 25) is not, at 20.
            Assert.StartsWith("0 fragment(s) with pores", Engine("porosity", _project, _tileSet, "20", "Analytical"));
        }

        [Fact]
        public void ParticulationWithPorosityOnStoresEachFragmentsPoresWithItsParticles()
        {
            // The L's hole (grey 25, below 50): its only pores within the outline.
            Assert.EndsWith("stored porosity: 1 fragment(s), 4 pore pixel(s)", Engine("particulate", _project, _tileSet, "50", "--porosity", "50", "Analytical"));
            // As a mineral sample the 10 dark pixels inside the hull in the L's bend join them; the pores stored before go.
            Assert.EndsWith("stored porosity: 1 fragment(s), 14 pore pixel(s)", Engine("particulate", _project, _tileSet, "50", "--porosity", "50", "Mineral"));
            // The runner's porosity of the stored particles replaces them too: at 20 the hole is no pore.
            Assert.EndsWith("stored porosity: 0 fragment(s), 0 pore pixel(s)", Engine("porosity", _project, _tileSet, "20", "Analytical", "--runner"));
        }

        [Fact]
        public void ParticulationCancelledAtOnceStoresNothing()
        {
            Engine("particulate", _project, _tileSet, "50");
            Assert.StartsWith("particulation cancelled: OperationCanceledException\nno particles found, 2 stored", Engine("particulate", _project, _tileSet, "170", "--cancel"));
            Assert.StartsWith("particulation cancelled: OperationCanceledException\nno particles found, 2 stored", Engine("particulate", _project, _tileSet, "170", "--porosity", "50", "--cancel"));
        }

        [Fact]
        public void DeletingTheMeasurementsFilesEmptiesItsDataFolder()
        {
            // Its database, X-ray data file and BSE image (definition and tile).
            Assert.EndsWith("4 of 4 file(s) deleted", Engine("measurement-delete-files", _project, _tileSet));
            Assert.Empty(Directory.GetFiles(_dataFolder, "*", SearchOption.AllDirectories));
        }

        /// <summary>The engine's particulation runner, made in this process with the services the container gives it.</summary>
        private WelterenMineralModel.Reporting.ParticulationRunner Runner(out WelterenMineralModel.Measurements.Maps.MapsDataSource source)
        {
            var factories = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            source = new WelterenMineralModel.Measurements.Maps.MapsDataSource(Path.GetFullPath(_project), Guid.Parse(_tileSet), "sample", "Tile set", factories);
            return new WelterenMineralModel.Reporting.ParticulationRunner(new Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabase(),
                factories, new WelterenMineralModel.Reporting.ParticleDbFactory(), new WelterenMineralModel.Reporting.PropertyCalculatorFactory(),
                new PropertyCalculation.LiberationByAreaCalculationService(), new PropertyCalculation.LiberationByPerimeterCalculationService(),
                new PropertyCalculation.ESDCalculationService(), new ImageProcessing.SampleSegmentation.SampleSegmentationSettingsFileHandler(),
                new WelterenMineralModel.Reporting.PorosityService(factories, new WelterenMineralModel.Classification.Pyramids.PyramidInfoLoader(),
                    new WelterenMineralModel.Classification.Pyramids.RawAccess.RawPyramidAccessFactory(new WelterenMineralModel.Classification.Pyramids.RawAccess.RawPyramidTileProvider())));
        }

        [Fact]
        public void ARunAfterOneThatFailedFindsTheParticles()
        {
            var runner = Runner(out var source);
            // The first run finds no BSE image (moved away) and fails; the image back, the next run finds its particles.
            var bse = Path.Combine(_dataFolder, MapsBsePyramidInfo.BsePyramidFolder);
            Directory.Move(bse, bse + ".away");
            var failed = runner.Run(source, source.TileSetId, 50, Welteren.Report.Types.PorositySettings.Disabled, new WelterenMineralModel.NullProgressDisplay());
            Assert.ThrowsAny<Exception>(() => failed.Wait());
            Directory.Move(bse + ".away", bse);

            Assert.Equal(2, runner.Run(source, source.TileSetId, 50, Welteren.Report.Types.PorositySettings.Disabled, new WelterenMineralModel.NullProgressDisplay()).Result.Length);
        }

        [Fact]
        public void APorosityCancelWhileParticulationRunsHandsBackTheRunToWaitFor()
        {
            var runner = Runner(out var source);
            var run = runner.Run(source, source.TileSetId, 50, Welteren.Report.Types.PorositySettings.Disabled, new WelterenMineralModel.NullProgressDisplay());
            // As a porosity recalculation asked for while the particulation runs: the shared cancel stops the run, and the
            // task handed back is the run, so the next run waits for it to end.
            var cancelled = runner.CancelPorosityGenerationTask();
            System.Threading.Tasks.Task.WaitAny(run);
            Assert.Same(run, cancelled);
        }

        [Fact]
        public void ARunWithNoProgressDisplayFindsTheParticles()
        {
            var runner = Runner(out var source);
            Assert.Equal(2, runner.Run(source, source.TileSetId, 50, Welteren.Report.Types.PorositySettings.Disabled, null).Result.Length);
        }
    }
}
