/*
 * Tests the program's measurement verbs, which ReportsMeasurement.Run executes and whose output
 * lines it returns, and two database and particle types used directly. Most tests synthesize a
 * spectrum per chemistry into the reference database, build a measurement from those spectra, load
 * a recipe of reference minerals, and then compare the classify, load, quant or layer output line
 * by line. The constructor points XDG_DATA_HOME at a temporary data folder and selects SQLite
 * before any verb runs. Dispose restores the variable, releases database locks and pools, and
 * removes the folder.
 */
using System;
using System.Collections.Generic;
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
    public class MeasurementAnalysisTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder, because xUnit builds a fresh
        /// instance for every test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "measurement-analysis-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor overwrites it, so Dispose can put back whatever value
        /// the process had, including none.
        /// </summary>
        private readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// All verbs of a test share this reference database, so minerals and recipes added earlier
        /// in a test are visible to later verbs.
        /// </summary>
        private string Reference => Path.Combine(_dir, "ref.db");
        private string Project => Path.Combine(_dir, "m", "s.mapsproj");

        /// <summary>
        /// XDG_DATA_HOME is process-wide, which is why the class sits in a shared test collection
        /// and does not run in parallel with the other members of that collection.
        /// </summary>
        public MeasurementAnalysisTests()
        {
            // The analysis reads its quantification settings from the program's settings file.
            Directory.CreateDirectory(Path.Combine(_dir, "data", "Brimerel Scientific Nanomin"));
            // An empty JSON object, so the settings file exists and parses.
            File.WriteAllText(Path.Combine(_dir, "data", "Brimerel Scientific Nanomin", "appsettings.json"), "{}");
            // Every later verb in the test reads its settings from this folder until Dispose
            // resets the variable.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
            VerbsDatabase.UseSQLite();
        }

        /// <summary>
        /// A measurement of rows of WIDTH points, the phases' points one after another, each phase's spectrum made from
        /// its chemistry. Returns the tile set.
        /// </summary>
        private string Measurement(int width, params (string Chemistry, int Points)[] phases)
        {
            // The verb and project come first, then one spectrum path per point, so points appear
            // phase after phase in the order given.
            var make = new List<string> { "measurement-make", Project };
            foreach (var phase in phases)
            {
                // The file is named after the chemistry's first element, for example Si.msa for
                // quartz, so two phases of one measurement must not start with the same element.
                var spectrum = Path.Combine(_dir, phase.Chemistry.Split('=')[0] + ".msa");
                ReportsMeasurement.Run("mineral-synthesize", Reference, phase.Chemistry, spectrum);
                make.AddRange(Enumerable.Repeat(spectrum, phase.Points));
            }
            // The width sets the row length, so 64 points at width 8 give 8 rows. The tile set id
            // is the third space-separated word of the last output line.
            return ReportsMeasurement.Run(make.Concat(new[] { "--width", width.ToString() }).ToArray()).Last().Split(' ')[2];
        }

        /// <summary>
        /// Mass percentages that each sum to 100, for example 46.74 + 53.26 for quartz.
        /// </summary>
        private const string Quartz = "Si=46.74,O=53.26", Hematite = "Fe=69.94,O=30.06", Corundum = "Al=52.93,O=47.07", Pyrite = "S=53.45,Fe=46.55", Galena = "Pb=86.6,S=13.4";

        public void Dispose()
        {
            // Passing a null value removes the variable again when it was unset before the test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            // Locks and pooled SQLite connections are released first so the database files are no
            // longer held open when the folder is deleted; an IOException on delete is ignored.
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void MeasurementIsClassifiedAgainstARecipeStoredAndLoadedBack()
        {
            // An 8 x 8 measurement: its upper half quartz, its lower half hematite.
            var tileSet = Measurement(8, (Quartz, 32), (Hematite, 32));
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Hematite");

            // A cancelled run reports no recipe and zero counts.
            Assert.Equal(new[] { "cancelled: classification ended, pending cancel True", "classified with no recipe", "particles 0, grains 0, sum spectra 0", "element concentrations 0 of 0 points" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand", "--cancel"));
            // The cancelled run leaves nothing the load verb can read.
            Assert.Equal(new[] { "not loaded: The data is not available" }, ReportsMeasurement.Run("measurement-load", Reference, Project, tileSet));

            // The minerals are listed by name, not by phase order, and the 128 concentrations
            // match two elements for each of the 64 points.
            Assert.Equal(new[] { "classified with Sand", "  Hematite: 32 points", "  Quartz: 32 points", "particles 1, grains 2, sum spectra 2", "element concentrations 128 of 64 points" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand"));
            // After a full run the stored classification loads back with its recipe, its 8 x 8
            // size and both minerals.
            var loaded = ReportsMeasurement.Run("measurement-load", Reference, Project, tileSet);
            Assert.Contains("recipe Sand, 8 x 8 pixels", loaded);
            Assert.Contains("  Quartz", loaded);
            Assert.Contains("  Hematite", loaded);
        }

        [Fact]
        public void PointsMatchingNoMineralOfTheRecipeAreCountedAsUnclassified()
        {
            // 48 points at width 8 make 6 rows; the 6 corundum points have no mineral in the
            // recipe.
            var tileSet = Measurement(8, (Quartz, 24), (Hematite, 18), (Corundum, 6));
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Hematite");

            // Only the first four output lines are compared, so the counts that follow are not
            // checked here.
            Assert.Equal(new[] { "classified with Sand", "  Hematite: 18 points", "  Quartz: 24 points", "  Unclassified: 6 points" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand").Take(4));
        }

        [Fact]
        public void PhasesOfDifferentSizesAreClassified()
        {
            // 10 hematite points beside 100 quartz points: too few counts for the hematite's own sum spectrum, its
            // chemistry is its mineral's.
            var tileSet = Measurement(10, (Quartz, 100), (Hematite, 10));
            // 110 points at width 10 make 11 rows, the last of them hematite.
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Hematite");

            Assert.Equal(new[] { "classified with Sand", "  Hematite: 10 points", "  Quartz: 100 points", "particles 1, grains 2, sum spectra 2" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand").Take(4));
        }

        [Fact]
        public void MineralsAddedInTheEditorAreClassifiedAndQuantified()
        {
            // Corundum and a sulphide, pyrite, neither of them reference minerals.
            var tileSet = Measurement(8, (Quartz, 24), (Hematite, 18), (Corundum, 6), (Pyrite, 8));
            // The category path runs class, group, mineral, variety, followed by a colour and one
            // argument per element.
            ReportsMeasurement.Run("mre-add-mineral", Reference, "Oxides|Corundum group|Corundum|Corundum", "#4060C0", "Al=52.93", "O=47.07");
            // A mineral added in the editor is marked classifiable before a recipe can use it.
            ReportsMeasurement.Run("mre-mineral-classifiable", Reference, "Corundum", "4.02");
            ReportsMeasurement.Run("mre-add-mineral", Reference, "Sulphides|Pyrite group|Pyrite|Pyrite", "#C0B040", "Fe=46.55", "S=53.45");
            ReportsMeasurement.Run("mre-mineral-classifiable", Reference, "Pyrite", "5.01");
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Hematite", "Corundum", "Pyrite");

            Assert.Equal(new[] { "classified with Sand", "  Corundum: 6 points", "  Hematite: 18 points", "  Pyrite: 8 points", "  Quartz: 24 points" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand").Take(5));
            // The quant line gives the mineral's element percentages in the order shown.
            Assert.Contains("Pyrite: S 53.45%, Fe 46.55%", ReportsMeasurement.Run("measurement-quant", Reference, Project, tileSet));
        }

        [Fact]
        public void GalenasSulphurAndLeadLinesAreOneMeasuredPeak()
        {
            // S K-alpha (2.307 keV) and Pb M-alpha (2.342 keV): one peak, one point of the line, no gain from it.
            var galena = Path.Combine(_dir, "gn.msa");
            ReportsMeasurement.Run("mineral-synthesize", Reference, Galena, galena);

            // Unit gain and zero offset: the merged peak leaves the calibration unchanged.
            Assert.Equal(new[] { "gain 1.00000, offset 0.0000 keV, Mn FWHM 0.1300 keV" }, ReportsMeasurement.Run("eds-align", Reference, galena, Galena));
        }

        [Fact]
        public void AMeasurementAlignedOnGalenaAloneKeepsItsPhases()
        {
            // Galena the only phase with points enough for its sum spectrum, the one the peak alignment is made from.
            var tileSet = Measurement(10, (Galena, 100), (Quartz, 10));
            ReportsMeasurement.Run("mre-add-mineral", Reference, "Sulphides|Galena group|Galena|Galena", "#808080", "Pb=86.6", "S=13.4");
            // Galena is not a reference mineral, so it is added and marked classifiable like the
            // minerals in the editor test.
            ReportsMeasurement.Run("mre-mineral-classifiable", Reference, "Galena", "7.6");
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Galena");

            Assert.Equal(new[] { "classified with Sand", "  Galena: 100 points", "  Quartz: 10 points" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand").Take(3));
        }

        [Fact]
        public void GalenaBesidePyriteIsQuantifiedToItsChemistry()
        {
            // A galena off its mineral's chemistry: its peak of S and Pb lines lies where their ratio puts it, the
            // alignment is pyrite's.
            var tileSet = Measurement(10, (Pyrite, 100), ("Pb=85,S=15", 100));
            ReportsMeasurement.Run("mre-add-mineral", Reference, "Sulphides|Pyrite group|Pyrite|Pyrite", "#C0B040", "Fe=46.55", "S=53.45");
            ReportsMeasurement.Run("mre-mineral-classifiable", Reference, "Pyrite", "5.01");
            ReportsMeasurement.Run("mre-add-mineral", Reference, "Sulphides|Galena group|Galena|Galena", "#808080", "Pb=86.6", "S=13.4");
            ReportsMeasurement.Run("mre-mineral-classifiable", Reference, "Galena", "7.6");
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Pyrite", "Galena");
            // The quant verb reads the classification this run stores.
            ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand");

            // Exactly one quant line must belong to Galena; Single throws otherwise.
            var galena = ReportsMeasurement.Run("measurement-quant", Reference, Project, tileSet).Single(l => l.StartsWith("Galena: "));
            // Both elements are checked within half a percentage point of the off-reference
            // chemistry 85/15, not the mineral's 86.6/13.4.
            Assert.Equal(15, QuantTests.Percent(galena, "S"), 0.5);
            Assert.Equal(85, QuantTests.Percent(galena, "Pb"), 0.5);
        }

        [Fact]
        public void AMeasurementWithoutParticlesIsClassifiedEmpty()
        {
            // 4 x 2 points, in which the particulation finds no particle: no point to classify, no count rate range.
            var tileSet = Measurement(4, (Quartz, 8));
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Hematite");

            // No mineral lines appear at all, not even Unclassified.
            Assert.Equal(new[] { "classified with Sand", "particles 0, grains 0, sum spectra 0", "element concentrations 0 of 0 points" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand"));
        }

        [Fact]
        public void AReclassifiedRegionsPointsChangeClass()
        {
            // Rows of 4 points: two rows quartz, then two rows hematite, classified first with a recipe of quartz only.
            var tileSet = Measurement(4, (Quartz, 8), (Hematite, 8));
            // Two recipes are loaded so the same measurement can be classified with each.
            ReportsMeasurement.Run("recipe-load", Reference, "Qz", "Quartz");
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Hematite");
            // With quartz only, the 8 hematite points of the lower two rows are Unclassified.
            Assert.Contains("  Unclassified: 8 points", ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Qz"));

            // The hematite rows reclassified, with the action the application records for it.
            Assert.Equal(new[] { "classified with Sand", "  Hematite: 8 points", "particles 1, grains 1, sum spectra 1" },
                ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand", "--region", "0,2,4,2", "--action", "InvalidatePreviousResults").Take(3));
        }

        [Fact]
        public void AClassifiedEdsLayerOpens()
        {
            var tileSet = Measurement(4, (Quartz, 8), (Hematite, 8));
            ReportsMeasurement.Run("recipe-load", Reference, "Sand", "Quartz", "Hematite");
            // The layer verb below needs a stored classification.
            ReportsMeasurement.Run("measurement-classify", Reference, Project, tileSet, "Sand");

            // Its thumbnail read from the classification's BSE tile.
            Assert.Equal(new[] { "Layer: recipe Sand, classified yes, stitched True, x-rays True, 4 x 4 um", "1 of 1 layers have a tile set" },
                ReportsMeasurement.Run("engine-eds-layers", Project, tileSet + "=Layer"));
        }

        [Fact]
        public void MeasuredPointsAreLinkedToTheParticleWhoseBrightPixelHoldsThem()
        {
            // A measurement database of its own in the temp folder, created with default mineral
            // reference data when absent and migrated before use.
            var factory = VerbsDatabase.MeasurementFactory(Path.Combine(_dir, "XRayData.db"), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            factory.MigrateToLatest();
            var tileSetId = Guid.NewGuid();
            var size = new Size(3, 1);
            using (var context = factory.Connect(DbConnectMode.Write))
            {
                var tileSet = new TileSet(tileSetId, new SystemConfiguration("Teneo", "XFlash 6 Series", 15), 1.0, 0.13, 1.0, 50, 1, 1, 3, 1, 3, 3, 1) { MeasurementMode = TileSet.MeasurementModes.Grid };
                // One tile covering the whole 3 x 1 area.
                tileSet.StitchInformation = new StitchInformation(size, new[] { new StitchInformation.Tile(Point.Empty, Point.Empty, size) });
                context.TileSets.Add(tileSet);
                for (var x = 0; x < 3; x++)
                {
                    // Three one-pixel points at x = 0, 1 and 2; the test later keys results by
                    // this x.
                    context.MeasuredPoints.Add(MeasuredPoint.CreateNew(tileSetId, Point.Empty, new Point(x, 0), new Rectangle(x, 0, 1, 1), null, null, x, 1, 1));
                }
                context.SaveChanges();
            }

            // A particle over the first two pixels: in its mask both, but the second's grey level is background.
            var fragment = new ParticleFragment(new Rectangle(0, 0, 2, 1), new byte[,,] { { { 255 }, { 255 } } }, new byte[,,] { { { 200 }, { 20 } } }, new Point[0]);
            var particle = new Particle(tileSetId, new Rectangle(0, 0, 2, 1), new[] { fragment }.ToList());

            // This builder writes the point-to-particle links that the read-only context below
            // checks.
            new MeasuredPointParticleBuilder(factory, tileSetId).GenerateAndSave(new[] { particle }, new NullProgressDisplay(), true);

            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                var points = context.MeasuredPoints.ToList().ToDictionary(p => p.Id, p => p.PositionX);
                // The lookup is keyed by each point's x, so every point must have a row, including
                // those with no particle.
                var lookup = context.MeasuredPointParticleLookup.ToList().ToDictionary(l => points[l.MeasuredPointId], l => l.ParticleId);
                // Only the pixel that is both in the mask and bright is linked; the dark pixel and
                // the pixel outside the bounds get a null particle.
                Assert.Equal(particle.Id, lookup[0]);
                Assert.Null(lookup[1]);
                Assert.Null(lookup[2]);
            }
        }

        [Fact]
        public void OnlyParticlesReachingTheAcquiredAreasSidesAreEdgeParticles()
        {
            var size = new Size(10, 10);
            // One tile spanning the whole 10 x 10 area, so its outer sides are the acquired area's
            // sides.
            var calculator = new EdgeParticleCalculator(new StitchInformation(size, new[] { new StitchInformation.Tile(Point.Empty, Point.Empty, size) }));

            // Bounds 1 to 9 on both axes stay one pixel clear of every side.
            Assert.False(calculator.IsEdgeParticle(new Particle(Guid.NewGuid(), new Rectangle(1, 1, 8, 8), new ParticleFragment[0].ToList())));
            // X 2 plus width 8 reaches the right side at 10.
            Assert.True(calculator.IsEdgeParticle(new Particle(Guid.NewGuid(), new Rectangle(2, 2, 8, 3), new ParticleFragment[0].ToList())));
            // X 0 lies on the left side.
            Assert.True(calculator.IsEdgeParticle(new Particle(Guid.NewGuid(), new Rectangle(0, 4, 2, 2), new ParticleFragment[0].ToList())));
        }
    }
}
