/*
 * Tests of the mineral engine, each building its inputs in its own temporary folder. Several tests
 * share one path: a reference database gives element spectra for the shared configuration, and a
 * quartz spectrum synthesised from them is quantified, shifted and realigned, or written to an
 * X-ray file and classified. Other tests run the program's migration verbs through Program.Main,
 * save and reload a detector calibration, and read back an X-ray file. The rest check a raw
 * pyramid's histogram, the order in which a pyramid queue flushes, and how requantification
 * settings are parsed. xUnit makes a new instance for each test, so the constructor and Dispose
 * wrap every test.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Host;
using QemScan.Measurement.XraySpectrumAnalysis;
using QemScan.SampleMeasurement;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Welteren.Math.CurveFitting;
using Welteren.SpectrumProcessing;
using Welteren.SpectrumProcessing.PeakAlignment;
using Welteren.SpectrumProcessing.Types;
using WelterenMineralModel;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.LogicMigrations;
using WelterenMineralModel.Measurements.Maps;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs of the classification engine (023) on databases and files made in a temp folder.
    /// </summary>
    public class ModelTests : IDisposable
    {
        /// <summary>
        /// Static, so every test and every synthesised spectrum uses the same configuration; the
        /// X-ray reader test checks that its "Teneo" SEM type survives a write and read.
        /// </summary>
        private static readonly SystemConfiguration Config = new SystemConfiguration("Teneo", "XFlash 6 Series", 15);
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder and tests never share database files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "modeltests-" + Guid.NewGuid().ToString("N"));

        public ModelTests()
        {
            Directory.CreateDirectory(_dir);
            // Called in the constructor, so it runs before any test touches a database.
            VerbsDatabase.UseSQLite();
        }

        public void Dispose()
        {
            // The database locks and pooled SQLite connections are released first; a file still
            // held open could make the recursive delete fail.
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            // An IOException from the delete is swallowed, so a leftover file never fails a test
            // that has already passed.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Because this helper is named File, the code below must write System.IO.File in full to
        /// reach the framework class.
        /// </summary>
        private string File(string name) => Path.Combine(_dir, name);

        /// <summary>
        /// Each caller gets a dictionary keyed by int, with one classification spectrum per entry,
        /// for Config; the synthesis, analysis and classification tests all start from it.
        /// </summary>
        private IDictionary<int, ISpectrumForClassification<long>> References()
        {
            // The database sits in this test's folder, so every test that calls this starts from
            // its own reference.db.
            var factory = new MineralReferenceDbContextFactory(File("reference.db"), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            // The warmup is run on the factory before the read-only connection below is opened.
            new XRayDbContextWarmup(factory).Initialize();
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                // The context is disposed as soon as the dictionary is returned.
                return new ElementSpectraService().ReferencesForSystemConfig(context, Config);
            }
        }

        /// <summary>
        /// Weight percentages 46.74 Si and 53.26 O add up to 100; the assertions below expect the
        /// same figures back.
        /// </summary>
        private static Mineral Quartz()
        {
            var mineral = new Mineral();
            mineral.ListComponents.Add(new MineralComponent { ElementSymbol = "Si", Percentage = 46.74f });
            mineral.ListComponents.Add(new MineralComponent { ElementSymbol = "O", Percentage = 53.26f });
            return mineral;
        }

        [Fact]
        public void SynthesisedMineralSpectrumQuantifiesBackToItsChemistry()
        {
            var references = References();
            var spectrum = new MineralService(new NearbyMineralFinderService())
                .MineralCalculationService.CreateSyntheticSpectrumForMineral(Config, references, Quartz(), null);

            // The engine is given the same references that synthesised the spectrum, so the
            // quantification should return the input chemistry.
            var engine = new SpectralAnalysisEngine();
            engine.SetReferencesForConfiguration(Config, references);
            var composition = engine.AnalyseSpectrum(spectrum.SpectrumForClassification).Single().MineralComposition;

            // Keys are atomic numbers, so 8 and 14 are O and Si, and no other element may appear.
            Assert.Equal(new[] { 8, 14 }, composition.Keys);
            // The precision argument of 1 rounds both values to one decimal place before
            // comparing.
            Assert.Equal(46.74, composition[14].ElementWeightPercentage, 1);
            Assert.True(spectrum.LiveTime > 0);
        }

        [Fact]
        public void PeakAlignmentFindsTheEnergyShiftOfAMeasuredSpectrum()
        {
            var references = References();
            var quartz = new MineralService(new NearbyMineralFinderService())
                .MineralCalculationService.CreateSyntheticSpectrumForMineral(Config, references, Quartz(), null);
            // The detector reads 0.04 keV low: a channel of nominal energy E holds E + 0.04 keV.
            var shifted = new EmsSpectrum(new PeakAlignmentResampler().Resample(quartz.SpectrumForClassification, 1.0, 0.04),
                quartz.ZeroPeakChannelOffset, quartz.EnergyPerChannelKeV, quartz.BeamKeV, quartz.LiveTime, quartz.RealTime, null, "shifted", quartz.MnFWHMKv, 0);

            // The chemistry is given as fractions (0.4674, 0.5326), not as the percentages
            // Quartz() uses.
            var calibration = new SpectrumShiftFactory(new GaussianPeakFit(), VoltageKv.Create(15), new CurveFitFactory(), new PeakAlignmentResampler())
                .AlignElementReferencesToMineralStandards(Config,
                    new[] { new MineralSpectrumChemistry("quartz", shifted, new Dictionary<int, double> { { 14, 0.4674 }, { 8, 0.5326 } }) },
                    references);

            // The fitted calibration maps a nominal energy E to Gain·E + OffsetKeV. At Si's line
            // near 1.74 keV this must land 0.04 keV higher: for example, gain 1.0 and offset 0.04
            // give 1.74 + 0.04 − 1.74 = 0.04, checked to two decimals.
            Assert.Equal(0.04, calibration.Gain * 1.74 + calibration.OffsetKeV - 1.74, 2);
        }

        [Fact]
        public void XrayFileWrittenForAMeasurementIsReadBackByTheXrayReader()
        {
            // Each count is i mod 7 over 64 channels: nine full cycles of 0..6 (21 each) plus a
            // final 0, so the sum is 189.
            var counts = Enumerable.Range(0, 64).Select(i => (long)(i % 7)).ToArray();
            // The writer is disposed before the reader opens the file, so the file is complete and
            // closed when it is read.
            using (var writer = new XrayIO())
            {
                writer.OpenForWriting(File("m.isdx"));
                writer.SemConfiguration = Config;
                writer.ChannelEnergyKeV = 0.01;
                writer.ZeroPeakChannelOffset = 2;
                writer.MnFwHmKv = 0.13f;
                writer.AppendSpectra(counts);
                // The second spectrum doubles every count, so the total of 189 checked below can
                // only come from the first spectrum.
                writer.AppendSpectra(counts.Select(c => c * 2).ToArray());
            }

            using (var reader = new MapsXRayReader(File("m.isdx"), () => new XrayIO()))
            {
                Assert.Equal(2u, reader.XrayCount);
                Assert.Equal(64, reader.NumChannelsForAllSpectra);
                // The sample spectrum's total equals the first spectrum's 189 counts, not the 567
                // of both spectra together.
                Assert.Equal(counts.Sum(), reader.GetSampleSpectrum().TotalCounts);
                Assert.Equal("Teneo", reader.SemConfiguration.SemType);
            }
        }

        [Fact]
        public void XrayFileThatDoesNotExistIsRefusedByTheReader()
        {
            // Refusal happens in the constructor itself; no read call is needed to trigger it.
            Assert.Throws<InvalidOperationException>(() => new MapsXRayReader(File("none.isdx"), () => new XrayIO()));
        }

        [Fact]
        public void LogicMigrationRunsOnAnOpenedMeasurementDatabase()
        {
            // measurement.db has not been created beforehand; the test only requires the verb to
            // return exit code 0.
            Assert.Equal(0, Program.Main(new[] { "logic-migrate", File("measurement.db") }));
        }

        [Fact]
        public void LogicMigrationRefusesAReadOnlyContext()
        {
            // db-migrate runs first so that a measurement database exists for the factory, which
            // is set to throw when none is found.
            Assert.Equal(0, Program.Main(new[] { "db-migrate", File("measurement.db") }));
            var factory = VerbsDatabase.MeasurementFactory(File("measurement.db"), XRayDbContextFactory.OnDbNotFound.Throw);
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                // Any exception type passes; the test only requires that the migration does not
                // run on a read-only context.
                Assert.ThrowsAny<Exception>(() => new MineralLiveTimeLogicMigration(new MineralService(new NearbyMineralFinderService())).RunMigration(context));
            }
        }

        [Fact]
        public void ChemistryDistanceSumsTheWeightDifferencesOverAllElements()
        {
            var distance = NearbyMineralFinderService.ComputeErrorMetric(
                new Dictionary<int, double> { { 26, 50 }, { 8, 50 } },
                new Dictionary<int, double> { { 26, 70 }, { 16, 30 } });
            // Each element counts by the absolute difference of its weights, and an element
            // missing from one side counts as 0 there: Fe |50−70| = 20, O |50−0| = 50, S |0−30| =
            // 30, total 100.
            Assert.Equal(100, distance, 6);
        }

        [Fact]
        public void SavedDetectorCalibrationIsLoadedBackAndAChangeIsReported()
        {
            Assert.Equal(0, Program.Main(new[] { "db-migrate", File("measurement.db") }));
            var factory = VerbsDatabase.MeasurementFactory(File("measurement.db"), XRayDbContextFactory.OnDbNotFound.Throw);
            var tileSet = Guid.NewGuid();
            using (var context = factory.Connect(DbConnectMode.ReadWrite))
            {
                // Before any save, loading for the new tile set gives null.
                Assert.Null(EdsCalibrationPersistence.LoadCalibrationFromDatabase(context, tileSet));
                var calibration = new Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.EdsDetectorCalibration(1.01, -0.02, 0.13);
                Assert.True(EdsCalibrationPersistence.SaveCalibrationToDatabase(context, tileSet, calibration, true));
                // Saving an identical calibration a second time reports false, meaning no change
                // was stored.
                Assert.False(EdsCalibrationPersistence.SaveCalibrationToDatabase(context, tileSet, calibration, true));
                Assert.Equal(-0.02, EdsCalibrationPersistence.LoadCalibrationFromDatabase(context, tileSet).OffsetKeV, 6);
            }
        }

        /// <summary>Tiles of 2 x 2 pixels, 4 x 4 of them, each tile one grey level: its number from 1.</summary>
        private sealed class NumberedTiles : WelterenMineralModel.Classification.Pyramids.RawAccess.IRawPyramidTileProvider,
            Rendario.Applications.WelterenMineral.ProcessingTypes.IPyramidInfo
        {
            public Rendario.Common.Pyramid.ImagePyramid.PyramidParameters PyramidParameters => null;
            /// <summary>
            /// An 8×8 image in 2×2 tiles makes a 4×4 grid of 16 tiles at a single level.
            /// </summary>
            public System.Drawing.Size OverallSize => new System.Drawing.Size(8, 8);
            public System.Drawing.Size TileSize => new System.Drawing.Size(2, 2);
            public int Step => 2;
            public int Levels => 1;
            public string PathToTile(int level, int column, int row) => null;
            public bool TileExists(Rendario.Applications.WelterenMineral.ProcessingTypes.IPyramidInfo info, int x, int y, int? level = null) => true;

            /// <summary>
            /// Every 2×2 tile is built on request, so no tile files are needed.
            /// </summary>
            public System.Drawing.Bitmap LoadBitmap8Bit(Rendario.Applications.WelterenMineral.ProcessingTypes.IPyramidInfo info, int x, int y, int? level = null)
            {
                var bitmap = new System.Drawing.Bitmap(2, 2, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, 2, 2), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                // The grey level is 1 + row·4 + column, giving 1 for tile (0,0) and 16 for tile
                // (3,3); each level belongs to exactly one tile.
                var grey = (byte)(1 + y * 4 + x);
                // Stride·2 bytes are filled because each row may be padded beyond 2 bytes, so both
                // rows are fully covered.
                System.Runtime.InteropServices.Marshal.Copy(Enumerable.Repeat(grey, data.Stride * 2).ToArray(), 0, data.Scan0, data.Stride * 2);
                bitmap.UnlockBits(data);
                return bitmap;
            }
        }

        [Fact]
        public void RawPyramidHistogramOfARegionOfMoreTilesThanTheCacheHoldsCountsEveryTile()
        {
            // 16 tiles; the access keeps 9 of them.
            var tiles = new NumberedTiles();
            using (var access = new WelterenMineralModel.Classification.Pyramids.RawAccess.RawPyramidAccess(tiles, tiles))
            {
                // The region covers the whole 8×8 image, so the access must load all 16 tiles even
                // though its cache holds fewer.
                var histogram = access.GetHistogram(new ImageRegion(new System.Drawing.Rectangle(0, 0, 8, 8)));
                // Bin 0 is skipped. Bins 1–16 must each hold 4, the pixel count of one tile, so a
                // tile dropped from the cache and never reread would show as a 0.
                Assert.Equal(Enumerable.Repeat(4.0, 16), histogram.Data.Skip(1).Take(16));
            }
        }

        [Fact]
        public void RequantificationSettingThatDoesNotParseTakesTheParametersDefault()
        {
            // The current value is saved here so that the finally block can restore it; the
            // variable is process-wide.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Directory.CreateDirectory(File(Path.Combine("data", "Brimerel Scientific Nanomin")));
            // '35 degrees' and 'yes' do not parse, but '0.5' does.
            System.IO.File.WriteAllText(File(Path.Combine("data", "Brimerel Scientific Nanomin", "appsettings.json")),
                "{ 'Zaf_TakeoffAngle': '35 degrees', 'Zaf_EnableCorrections': 'yes', 'Zaf_MinimumRawCarbonConcentration': '0.5' }");
            // The pass finds appsettings.json under this folder, inside "Brimerel Scientific
            // Nanomin".
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", File("data"));
            try
            {
                using (var pass = new WelterenMineralModel.Measurements.ElementalRequantificationBasedOnConfigPass(new System.IO.Abstractions.FileSystem()))
                {
                    // The values that did not parse fall back to 35 and false, while the parsable
                    // 0.5 is kept.
                    Assert.Equal(35, pass.UsedElementalQuantificationParameters.TakeoffAngle);
                    Assert.False(pass.UsedElementalQuantificationParameters.EnableCorrections);
                    Assert.Equal(0.5, pass.UsedElementalQuantificationParameters.MinimumRawCarbonConcentration);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }

        /// <summary>A pyramid that keeps what it is asked to do, in order: updates, and its disposal.</summary>
        private sealed class RecordingPyramid : Rendario.Applications.WelterenMineral.ProcessingTypes.IPyramid<double>
        {
            public readonly List<string> Calls = new List<string>();
            public Rendario.Applications.WelterenMineral.ProcessingTypes.IPyramidInfo PyramidInfo => null;
            /// <summary>
            /// Counting the updates materialises the enumerable, so the recorded count is the batch
            /// that was actually handed over.
            /// </summary>
            public void Update(IEnumerable<Tuple<IImageRegion, double>> updates) => Calls.Add($"update of {updates.Count()}");
            public void Dispose() => Calls.Add("dispose");
        }

        [Fact]
        public void UpdatesStillQueuedWhenAPyramidAndQueueIsDisposedAreWrittenBeforeItsPyramidIsDisposed()
        {
            var pyramid = new RecordingPyramid();
            // Disposing the wrapper must flush its queue into the pyramid before it disposes the
            // pyramid.
            using (var pyramidAndQueue = new WelterenMineralModel.Classification.Pyramids.PyramidAndQueue<double>(pyramid))
            {
                // One update: far fewer than a batch, so it stays queued until the dispose.
                pyramidAndQueue.Queue.Add(new ImageRegion(new System.Drawing.Rectangle(5, 5, 10, 4)), 1.0);
            }

            // If the order were reversed, or the queued update were dropped, this list would
            // differ.
            Assert.Equal(new[] { "update of 1", "dispose" }, pyramid.Calls);
        }

        /// <summary>The solid solutions the spatial reduction's setup pass marks at pixels, as the later pass's input keeps them.</summary>
        private sealed class MarkedSolidSolutions : WelterenMineralModel.Measurements.ISpatialReductionClassificationPassInput
        {
            public readonly List<string> Marked = new List<string>();
            /// <summary>
            /// An empty result means no solid solution is disallowed at any pixel.
            /// </summary>
            public IEnumerable<SolidSolutionName> GetDisallowedSolidSolutions(System.Drawing.Point pixelCoordinates) => new SolidSolutionName[0];
            /// <summary>
            /// Each entry records the name and X-ray coordinate, so the assertion checks both what
            /// was marked and where.
            /// </summary>
            public void AddSolidSolutionAtPixel(Rendario.Applications.WelterenMineral.ProcessingTypes.IXRayPosition pixel, SolidSolutionName solidSolution) =>
                Marked.Add($"{solidSolution.AsString} at {pixel.XRayCoordinate.X},{pixel.XRayCoordinate.Y}");
        }

        [Fact]
        public void SpatialReductionSetupPassMarksTheSolidSolutionDominatingAClassifiedPixel()
        {
            // A quartz-only mineral database, and a measured point whose spectrum is quartz's own.
            System.IO.File.WriteAllText(File("minerals.json"), @"{ 'unclassifiedColour': '#FFC000', 'unclassifiedDensity': 1.0,
  'minerals': [ { 'name': 'Quartz', 'class': 'Silicates', 'group': 'Silica', 'formula': 'SiO2', 'colour': '#C0C0FF', 'density': 2.65 } ],
  'solidSolutions': [ { 'name': 'Quartz', 'endMembers': [ 'Quartz' ], 'colour': '#C0C0FF', 'formula': 'SiO2' } ] }");
            // The JSON uses single quotes; the one solid solution, "Quartz", has the quartz
            // mineral as its only end member.
            var minerals = MineralReferenceFile.Load(File("minerals.json"));
            var references = References();
            var quartz = new MineralService(new NearbyMineralFinderService())
                .MineralCalculationService.CreateSyntheticSpectrumForMineral(Config, references, Quartz(), null);
            using (var writer = new XrayIO())
            {
                writer.OpenForWriting(File("m.isdx"));
                writer.SemConfiguration = Config;
                writer.ChannelEnergyKeV = quartz.EnergyPerChannelKeV;
                // The writer takes a ushort, so the spectrum's offset is narrowed here.
                writer.ZeroPeakChannelOffset = (ushort)quartz.ZeroPeakChannelOffset;
                writer.MnFwHmKv = 0.13f;
                // Only one spectrum is written: quartz's own synthetic spectrum, which the reader
                // then serves for the pixel.
                writer.AppendSpectra(quartz.SpectrumForClassification.Points);
            }

            // The loaded database's variation ID for Quartz is the same key used for the standard
            // and the solid-solution specification below.
            var quartzId = (MineralVariationIdStandard)minerals.VariationsByName["Quartz"].Id;
            using (var analyser = new Rendario.XrayAnalysis.WelterenMineralAnalysis.WelterenMineralAnalyser())
            using (var reader = new MapsXRayReader(File("m.isdx"), () => new XrayIO()))
            {
                // Quartz's own spectrum becomes its standard, so the written spectrum should
                // classify as quartz; no element exchange groups are given.
                analyser.SetReferencesForConfiguration(Config, references,
                    new Dictionary<MineralVariationIdStandard, ISpectrumForClassification<long>> { { quartzId, quartz.SpectrumForClassification } },
                    new[] { new Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis.SolidSolutionSpecification(minerals.Database.SolidSolutionNames.Single(), true, false, new[] { quartzId }) },
                    new Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis.ElementExchangeGroupVariation[0]);
                var marked = new MarkedSolidSolutions();
                var pass = new WelterenMineralModel.Measurements.SpatialReductionSetupClassificationPass(minerals.Database, null,
                    new WelterenMineralModel.Measurements.SpatialReductionSettings(), analyser.Settings, marked);
                // The point sits at (3,4) with a 1×1 region, matching the pixel handed to the pass
                // below.
                var point = MeasuredPoint.CreateNew(Guid.NewGuid(), System.Drawing.Point.Empty, new System.Drawing.Point(3, 4),
                    new System.Drawing.Rectangle(3, 4, 1, 1), null, null, 0, 1, 1);

                pass.ClassifyPixel(analyser, new XRayPositionAndSpectrum(new System.Drawing.Point(3, 4),
                    new ImageRegion(new System.Drawing.Rectangle(3, 4, 1, 1)), point), reader);

                // Exactly one mark is expected: the Quartz solid solution at the classified
                // pixel's coordinate.
                Assert.Equal(new[] { "Quartz at 3,4" }, marked.Marked);
            }
        }
    }
}
