/*
 * Runs the engine's container through host verbs in a child process by way of
 * ReportsMeasurement.Run, which returns the lines the child printed. One test checks what the
 * container resolves; the others check what its jobs write and read. Most tests first build their
 * inputs with more verbs or direct database writes in a temp folder of their own. Each deletes
 * that folder in finally and ignores an IOException. One test also points XDG_DATA_HOME at its
 * folder and restores the previous value afterwards.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Host;
using QemScan.SampleMeasurement;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenMineralModel.Measurements.Maps;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The engine's composition root (016 Bootstrapper) as the host builds it, run in a child
    /// process: it sets the process's Entity Framework and AutoMapper configuration once.
    /// </summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class EngineBootstrapperTests
    {
        [Fact]
        public void ContainerResolvesTheEngineServices()
        {
            // The engine verb prints one line per resolved service, in the form "resolved
            // interface -> implementation".
            var output = ReportsMeasurement.Run("engine");

            Assert.Contains("resolved IWelterenMineralAnalyser -> Rendario.XrayAnalysis.WelterenMineralAnalysis.WelterenMineralAnalyser", output);
            Assert.Contains("resolved IRecipeCopier -> Rendario.Applications.WelterenMineral.Database.Copying.RecipeCopier", output);
            // Only a prefix is checked because the inserter resolves to a Castle proxy type, whose
            // name is generated.
            Assert.Contains(output, l => l.StartsWith("resolved IDbDataInserter -> Castle.Proxies."));
            // The jobs' services, with what they depend on registered: the recipe loader's resampler, the fuller logic
            // migration, the grain builder's path calculator.
            Assert.Contains("resolved IMineralReferenceDataLoaderFactory -> WelterenMineralModel.MineralDatabase.MineralReferenceDataLoaderFactory", output);
            Assert.Contains("resolved ILogicMigration -> WelterenMineralModel.LogicMigrations.MineralLiveTimeLogicMigration", output);
            Assert.Contains("resolved IGrainBuilderFactory -> WelterenMineralModel.Reporting.GrainBuilderFactory", output);
        }

        [Fact]
        public void BulkInsertRunsThroughTheContainersInterceptors()
        {
            var dir = Path.Combine(Path.GetTempPath(), "enginebulk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllLines(Path.Combine(dir, "minerals.csv"), new[] { "Silicates;Quartz;Quartz;Quartz", "Carbonates;Carbonate;Calcite;Calcite" });
                // Two minerals and two particles, which the counts asserted below repeat.
                File.WriteAllLines(Path.Combine(dir, "particles.csv"), new[] { "Calcite=80;Quartz=20", "Quartz=5" });

                var output = ReportsMeasurement.Run("engine-bulk", Path.Combine(dir, "config.db"), dir, "S1", Path.Combine(dir, "minerals.csv"), Path.Combine(dir, "particles.csv"));

                // The mineral list line ends in the count of the two minerals written above.
                Assert.Contains(output, l => l.StartsWith("mineral list ") && l.EndsWith(": 2 minerals"));
                Assert.Contains(output, l => l.EndsWith(": 2 particles"));
                // The sample name S1 becomes the data file S1.db in the target folder.
                Assert.True(File.Exists(Path.Combine(dir, "S1.db")));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void EdsLayersOfAMapsProjectAreMigratedAndListed()
        {
            var dir = Path.Combine(Path.GetTempPath(), "edslayers-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var project = Path.Combine(dir, "project.xml");
            var withTileSet = Guid.NewGuid();
            var empty = Guid.NewGuid();
            try
            {
                // The acquisition's part: a measurement database holding the layer's tile set, and its X-ray file.
                VerbsDatabase.UseSQLite();
                var factoryFactory = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
                // The layer's data folder is derived from the project path and the layer GUID, and
                // the measurement database takes the factory's default file name inside it.
                var folder = MapsDataSource.GetDataFolder(project, withTileSet.ToString(), factoryFactory);
                var factory = VerbsDatabase.MeasurementFactory(Path.Combine(folder, factoryFactory.DefaultDatabaseFilename), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
                factory.MigrateToLatest();
                var tileSetId = Guid.NewGuid();
                using (var context = factory.Connect(DbConnectMode.ReadWrite))
                {
                    var tileSet = new TileSet(tileSetId, new SystemConfiguration("SEM", "EDS", 15), 1, 0.13, 2, 10, 1, 5, 100, 80, 512, 300, 160);
                    tileSet.MeasurementMode = TileSet.MeasurementModes.Grid;
                    context.TileSets.Add(tileSet);
                    // The lookup maps the layer GUID to the tile set's own id; that is how the
                    // layer is linked to its tile set.
                    context.TileSetIdLookup.Add(new TileSetIdLookup(withTileSet, tileSetId));
                    context.SaveChanges();
                }
                using (var xrayIo = new XrayIO())
                {
                    xrayIo.OpenForWriting(Path.Combine(folder, "XRayData.isdx"));
                    // An X-ray file with spectra is what makes the listing report x-rays True.
                    xrayIo.AppendSpectra(new long[] { 1, 2, 3 });
                }
                // A layer whose database holds no tile set for it is left out.
                VerbsDatabase.MeasurementFactory(Path.Combine(MapsDataSource.GetDataFolder(project, empty.ToString(), factoryFactory), factoryFactory.DefaultDatabaseFilename),
                    XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData).MigrateToLatest();
                // Locks and pooled connections are released so that the child process can open the
                // databases.
                XRayDbContextFactory.ReleaseXrayDatabaseLocks();
                SQLiteConnection.ClearAllPools();

                var output = ReportsMeasurement.Run("engine-eds-layers", project, withTileSet + "=Layer 1", empty + "=Layer 2");

                // Only the layer with a tile set is listed; the summary line counts 1 of the 2
                // layers given.
                Assert.Equal(new[] { "Layer 1: recipe Unclassified, classified no, stitched False, x-rays True, 300 x 160 um", "1 of 2 layers have a tile set" }, output);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void ProjectSearchThroughTheContainerListsOnlyMeasurementsOfASupportedConfiguration()
        {
            var dir = Path.Combine(Path.GetTempPath(), "engineprojects-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Only the first id of the returned tuple, that of the QEMSCAN project, is used.
                var (qemscan, _, _) = FinderTests.LayOutProjects(Path.Combine(dir, "projects"));

                var output = ReportsMeasurement.Run("engine-project-find", Path.Combine(dir, "reference.db"), Path.Combine(dir, "projects"));

                // The measurements are of SEM / EDS / 20 kV, which the reference data holds no element spectra for: the
                // container's configuration service drops the Maps layers; a QEMSCAN project is not checked.
                Assert.Equal(new[] { "qemscan/sample: QemScanDataSource, tileset " + qemscan, "1 projects" }, output);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void ClassificationWritesAnElementImagePerElementThatTheResultsReadBack()
        {
            var dir = Path.Combine(Path.GetTempPath(), "elementimages-" + Guid.NewGuid().ToString("N"));
            // The previous value is kept so the finally block can restore it for the tests that
            // follow.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The application's settings, where the installer puts them.
            Directory.CreateDirectory(Path.Combine(dir, "data", "Brimerel Scientific Nanomin"));
            File.WriteAllText(Path.Combine(dir, "data", "Brimerel Scientific Nanomin", "appsettings.json"), "{}");
            // Set in this process, so the child processes started below inherit it and find the
            // settings file written above.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            try
            {
                var (reference, project, quartz, hematite) = (Path.Combine(dir, "ref.db"), Path.Combine(dir, "m", "s.mapsproj"), Path.Combine(dir, "qz.msa"), Path.Combine(dir, "hm.msa"));
                ReportsMeasurement.Run("mineral-synthesize", reference, "Si=46.74,O=53.26", quartz);
                ReportsMeasurement.Run("mineral-synthesize", reference, "Fe=69.94,O=30.06", hematite);
                ReportsMeasurement.Run("recipe-load", reference, "Sand", "Quartz", "Hematite");
                // 8 quartz spectra and then 8 hematite spectra at width 4 make a 4 by 4 image
                // whose top two rows are quartz and whose bottom two rows are hematite; the tile
                // set id is the third word of the last output line.
                var tileSet = ReportsMeasurement.Run(new[] { "measurement-make", project }.Concat(Enumerable.Repeat(quartz, 8)).Concat(Enumerable.Repeat(hematite, 8))
                    .Concat(new[] { "--width", "4" }).ToArray()).Last().Split(' ')[2];
                ReportsMeasurement.Run("measurement-classify", reference, project, tileSet, "Sand");

                var output = ReportsMeasurement.Run("engine-results", project, tileSet, "0,0", "3,3");

                Assert.Contains("element images: 8 14 26", output);
                // Each element's weight fraction in the point's mineral, as a grey level: O 0.5326 and Si 0.4674 of quartz
                // (upper half), Fe 0.6994 and O 0.3006 of hematite (lower half).
                Assert.Contains("(0, 0) BSE 255, element 8 136, element 14 119, element 26 0", output);
                Assert.Contains("(3, 3) BSE 255, element 8 77, element 14 0, element 26 178", output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void ProcessedResultsAreReadBackFromTheResultPyramidsOnceComplete()
        {
            var dir = Path.Combine(Path.GetTempPath(), "engineresults-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The classification's part: the measurement, its texture pyramids and (below) the completion marker.
                File.WriteAllText(Path.Combine(dir, "measurement.txt"), ReportsMeasurement.Data);
                // reports-fill prints a line "tileset <id>"; the id is its second word.
                var tileSetId = Guid.Parse(ReportsMeasurement.Run("reports-fill", Path.Combine(dir, "m1"), Path.Combine(dir, "measurement.txt")).First(l => l.StartsWith("tileset ")).Split(' ')[1]);
                var dataFile = Path.Combine(dir, "m1" + MapsMineralogyData.FileExtension);
                // The mineralogy data file points at the folder m1 and at the tile set filled
                // above.
                new MapsMineralogyDataFileHandler().Write(dataFile, new MapsMineralogyData { AcquisitionDataFolder = "m1", TileSetId = tileSetId, TileSetName = "m1" });
                var results = Path.Combine(dir, "m1", "classification-results");
                foreach (var layer in new[] { "BSE", "CountRate", "SpectralMatch" })
                {
                    // Each texture layer is a 4 by 2 pyramid: the left half holds 0.5, which reads
                    // as 128 (127.5 rounded), and the right half holds 1.0, which reads as 255.
                    ReportsMeasurement.Run("pyramid-write", Path.Combine(results, "Texture " + layer), "4", "2", "0,0,2,2=0.5", "2,0,2,2=1.0");
                }
                // Without the completion marker, the results are reported as Incomplete.
                Assert.StartsWith("results Incomplete", ReportsMeasurement.Run("engine-results", dataFile)[0]);
                // The marker only has to exist; an empty file is enough to make the results
                // Complete.
                File.WriteAllText(Path.Combine(results, "ClassificationComplete.txt"), "");

                // --delete removes the classification results after they are read, which the last
                // output line reports.
                var output = ReportsMeasurement.Run("engine-results", dataFile, "0,0", "3,1", "--delete");

                Assert.StartsWith("results Complete", output[0]);
                Assert.Contains("4 x 2 pixels, texture layers BSE CountRate SpectralMatch", output);
                Assert.Contains("(0, 0) BSE 128", output);
                Assert.Contains("(3, 1) BSE 255", output);
                // The BSE pyramid does not change between classifications: it is kept.
                Assert.Equal("deleted: results Incomplete, left Texture BSE", output.Last());
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
