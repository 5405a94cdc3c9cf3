/*
 * Provides command-line verbs for loading and choosing recipes from a mineral reference database,
 * and for making and reading a Maps measurement. The recipe verbs switch to SQLite, open the
 * reference database through MineralReferenceDbContextFactory with NoLogicMigration, and warm it
 * up before any query. recipe-load can first add a recipe built from named minerals, then reloads
 * it read-only through MineralReferenceDataLoaderFactory. measurement-make writes the measurement
 * database rows, the X-ray data file and the BSE pyramid in that order under the project's data
 * folder, and prints the new tile set id. measurement-read reopens that layout through
 * MapsMeasurementData, using factories from MeasurementFactories.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using QemScan.SampleMeasurement;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenMineralModel;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.RecipeHelpers;

namespace Host
{
    /// <summary>
    /// The classification engine's recipe jobs (part 023): a recipe's reference data loaded from
    /// the mineral reference database, as the classification loads it before a run.
    /// </summary>
    public static class VerbsClassification
    {
        [Verb("recipe-load", "REFDB RECIPE [MINERAL...] [--config SEM DETECTOR KV]  load RECIPE's reference data (mineral variations, solid solutions, element references) from the mineral reference database REFDB (created when missing) and find the reference mineral nearest in chemistry to each of its minerals; with MINERALs, the recipe is first made of those minerals")]
        static int RecipeLoad(string[] args)
        {
            // When "--config" is present, the three arguments after it give the SEM, the detector
            // and the beam kV; otherwise a default configuration is used.
            var at = Array.IndexOf(args, "--config");
            var config = at >= 0
                ? new SystemConfiguration(args[at + 1], args[at + 2], double.Parse(args[at + 3], CultureInfo.InvariantCulture))
                : new SystemConfiguration("Teneo", "XFlash 6 Series", 15);
            // Only the arguments before "--config" are positional: the database path, the recipe
            // name, then optional mineral names.
            var names = (at >= 0 ? args.Take(at) : args).ToArray();

            VerbsDatabase.UseSQLite();
            var factory = new MineralReferenceDbContextFactory(Path.GetFullPath(names[0]), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            // The database is warmed up before any context is opened.
            new XRayDbContextWarmup(factory).Initialize();

            // A database path, a recipe name and at least one mineral name cause a new recipe to
            // be added, even when a recipe of that name already exists.
            if (names.Length > 2)
            {
                using (var context = factory.Connect(DbConnectMode.Write))
                {
                    // The recipe uses the first existing palette and element palette, or new ones
                    // when the database has none.
                    var recipe = new Recipe(names[1], context.PalettesList.FirstOrDefault() ?? new Palette { Name = "Palette" },
                        context.ElementPalettes.FirstOrDefault() ?? new ElementPalette("Elements"));
                    foreach (var mineralName in names.Skip(2))
                    {
                        // Single throws when no mineral, or more than one mineral, has the given
                        // name.
                        recipe.RuleSets.Add(new RuleSet(recipe, context.MineralsList.AsEnumerable().Single(m => m.Name == mineralName)));
                    }

                    context.RecipesList.Add(recipe);
                    // The write context is saved and disposed before the read-only connection
                    // below opens.
                    context.SaveChanges();
                }
            }

            var mineralService = new MineralService(new NearbyMineralFinderService());
            var loaderFactory = new MineralReferenceDataLoaderFactory(new ElementSpectraService(), mineralService.MineralCalculationService, mineralService.NearbyFinderService, null);
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                // The first recipe with the name is used; when none exists, the empty recipe id is
                // passed to the loader.
                var recipe = context.RecipesList.AsEnumerable().FirstOrDefault(r => r.Name == names[1]);
                var recipeId = recipe?.Id ?? RecipeId.EmptyRecipeId;
                var data = loaderFactory.CreateFromMineralReferenceDatabase().LoadRecipeAndComputeVariations(context, recipeId, config);
                // Null warnings are treated as none, and warnings are printed even when loading
                // then fails.
                foreach (var warning in data.ValidationWarnings ?? Enumerable.Empty<string>())
                {
                    Console.WriteLine($"warning: {warning}");
                }

                // A validation error ends the verb with exit code 1 before anything else is
                // printed.
                if (data.ValidationError != null)
                {
                    Console.WriteLine($"not loaded: {data.ValidationError}");
                    return 1;
                }

                Console.WriteLine($"recipe {data.RecipeName}: {data.MineralDatabaseVariations.Count} mineral variations, {data.SolidSolutions.Count} solid solutions, {data.ElementSpectra.Count} element references");
                foreach (var variation in data.MineralDatabaseVariations)
                {
                    Console.WriteLine($"  {variation}");
                }

                // The reference mineral (with a spectrum at the configuration) closest in chemistry to each of the recipe's minerals.
                foreach (var ruleSet in recipe.RuleSets)
                {
                    // The out value is the chemistry error of the match and is printed with two
                    // decimals.
                    var nearby = mineralService.NearbyFinderService.FindClosestMineralTo(context, ruleSet.Mineral, config, out var error);
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "nearby {0}: {1} (chemistry error {2:F2})", ruleSet.Mineral.Name, nearby?.Definition.Name ?? "none", error));
                }
            }

            return 0;
        }

        /// <summary>
        /// Switches to SQLite and builds the factory of measurement factories shared by
        /// measurement-make and measurement-read.
        /// </summary>
        private static XRayDbContextFactoryFactory MeasurementFactories()
        {
            VerbsDatabase.UseSQLite();
            return new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
        }

        [Verb("measurement-make", "PROJECT SPECTRUM.msa... [--width N] [--long I,J...]  make a measurement (tile set) of the Maps project file PROJECT: its database with one stitched tile of one measured point per spectrum in a row (rows of N points with --width; the points numbered I, J... from 0 long-count acquisitions with --long), its X-ray data file and its BSE pyramid (each point's grey level its counts against the highest); prints the tile set id")]
        static int MeasurementMake(string[] args)
        {
            var at = Array.IndexOf(args, "--width");
            var atLong = Array.IndexOf(args, "--long");
            var options = new[] { "--width", "--long" };
            // Keeps every argument that is neither an option nor the value after one. For "p.proj
            // a.msa b.msa --width 2", this leaves p.proj, a.msa and b.msa.
            var files = args.Where((a, i) => !options.Contains(a) && (i == 0 || !options.Contains(args[i - 1]))).ToArray();
            // The acquisition's long-count points (a long dwell): their X-rays are fused per grain.
            var longPoints = atLong >= 0 ? args[atLong + 1].Split(',').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToList() : new List<int>();
            // Spectra are loaded in argument order; spectrum i becomes measured point i and X-ray
            // record i.
            var spectra = files.Skip(1).Select(f => EmsSpectrum.LoadFromFile(f, false)).ToList();
            // Without "--width", all points lie in a single row.
            var width = at >= 0 ? int.Parse(args[at + 1], CultureInfo.InvariantCulture) : spectra.Count;
            // The configuration comes from the first spectrum, with defaults for an empty system
            // or detector name.
            var config = new SystemConfiguration(string.IsNullOrEmpty(spectra[0].AcquisitionSystem) ? "Teneo" : spectra[0].AcquisitionSystem,
                string.IsNullOrEmpty(spectra[0].RtDet) ? "XFlash 6 Series" : spectra[0].RtDet, spectra[0].BeamKeV);
            // A Mn FWHM of 0.13 keV is used when the first spectrum has none.
            var mnFwhm = spectra[0].MnFWHMKv ?? 0.13;
            var factories = MeasurementFactories();
            // Every run creates a new tile set id, so repeated runs add separate tile sets.
            var tileSetId = Guid.NewGuid();
            var source = new MapsDataSource(Path.GetFullPath(args[0]), tileSetId, Path.GetFileNameWithoutExtension(args[0]), "Tile set", factories);
            // The data folder must exist before the measurement database is created inside it.
            Directory.CreateDirectory(source.DataFolder);

            // Created from the reference database (as db-migrate does), migrated, then opened as the classification opens it.
            VerbsDatabase.MeasurementFactory(Path.Combine(source.DataFolder, factories.DefaultDatabaseFilename), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData).MigrateToLatest();
            var factory = factories.CreateFactoryForMeasurementDb(source.DataFolder);
            // Rows are rounded up: 5 spectra with width 2 give (5 + 1) / 2 = 3 rows, the last
            // holding one point.
            var size = new Size(width, (spectra.Count + width - 1) / width);
            using (var context = factory.Connect(DbConnectMode.Write))
            {
                var tileSet = new TileSet(tileSetId, config, 1.0, mnFwhm, 1.0, 0, 1, 1, size.Width, size.Height, size.Width, size.Width, size.Height);
                tileSet.MeasurementMode = TileSet.MeasurementModes.Grid;
                // A single stitched tile at the origin covers the whole grid.
                tileSet.StitchInformation = new StitchInformation(size, new[] { new StitchInformation.Tile(Point.Empty, Point.Empty, size) });
                context.TileSets.Add(tileSet);
                // The Maps layer of the tile set (the layer's id its own), as the acquisition records it.
                context.TileSetIdLookup.Add(new TileSetIdLookup(tileSetId, tileSetId));
                // Point i is placed at column i % width and row i / width; with width 2, point 3
                // lands at (1, 1). Missing live or real times become 1.0.
                for (var i = 0; i < spectra.Count; i++)
                {
                    var point = MeasuredPoint.CreateNew(tileSetId, Point.Empty, new Point(i % width, i / width), new Rectangle(i % width, i / width, 1, 1), null, null, i,
                        spectra[i].LiveTime ?? 1.0, spectra[i].RealTime ?? 1.0);
                    // Indices given with "--long" are zero-based and match the spectrum order.
                    point.IsLongAcquisition = longPoints.Contains(i);
                    context.MeasuredPoints.Add(point);
                }

                // All tile set, lookup and point rows are saved together.
                context.SaveChanges();
            }

            // The header values come from the first spectrum, and the spectra are appended in
            // point order. The writer is disposed at the end of the block.
            using (var writer = new XrayIO())
            {
                writer.OpenForWriting(source.XRayFile);
                writer.SemConfiguration = config;
                writer.ChannelEnergyKeV = spectra[0].EnergyPerChannelKeV;
                writer.ZeroPeakChannelOffset = (ushort)spectra[0].ZeroPeakChannelOffset;
                writer.MnFwHmKv = (float)mnFwhm;
                foreach (var spectrum in spectra)
                {
                    writer.AppendSpectra(spectrum.ChannelCounts.ToArray());
                }
            }

            // Each point's grey level is its total counts divided by the highest; 500 against 2000
            // gives 0.25, and the brightest point gives 1.0.
            var highest = spectra.Max(s => s.TotalCounts);
            using (var pyramid = new GrayScalePyramid(Path.Combine(source.DataFolder, MapsBsePyramidInfo.BsePyramidFolder), size, new PyramidImageCache()))
            {
                pyramid.Update(spectra.Select((s, i) => Tuple.Create((IImageRegion)new ImageRegion(new Point(i % width, i / width)), (double)s.TotalCounts / highest)).ToList());
            }

            Console.WriteLine($"tile set {tileSetId} in {source.DataFolder}");
            return 0;
        }

        /// <summary>
        /// Takes the project path and the tile set id printed by measurement-make.
        /// </summary>
        [Verb("measurement-read", "PROJECT TILESET  read a tile set's measurement as the classification does (MapsMeasurementData): its checks, SEM configuration, calibration, size, and its X-ray data through the measurement's X-ray reader")]
        static int MeasurementRead(string[] args)
        {
            var factories = MeasurementFactories();
            var source = new MapsDataSource(Path.GetFullPath(args[0]), Guid.Parse(args[1]), Path.GetFileNameWithoutExtension(args[0]), "Tile set", factories);
            var data = new MapsMeasurementData(source, factories);
            // A measurement that fails the file and data checks ends the verb with exit code 1.
            if (!data.VerifyFilesExistAndHaveValidData(out var error))
            {
                Console.WriteLine($"not usable: {error}");
                return 1;
            }

            var config = data.MeasurementSemConfiguration;
            // The cast throws InvalidCastException if the calibration is not an
            // IEdsSystemCalibration.
            var calibration = (IEdsSystemCalibration)data.MeasurementCalibrationInfo;
            var properties = data.MeasurementProperties;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} / {1} / {2} kV, Mn FWHM {3} keV, {4} x {5} pixels of {6} um",
                config.SemType, config.XrayDetector, config.BeamVoltageKV, calibration.CurrentMnFwhmKv, properties.ImageSizePixels.Width, properties.ImageSizePixels.Height, properties.MicronsPerPixel));
            // The reader is disposed once its counts and sample spectrum have been printed.
            using (var reader = data.GetXRayReaderFactory(null))
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "X-ray data: {0} spectra of {1} channels, {2:F4} keV/channel; first spectrum {3} counts",
                    reader.XrayCount, reader.NumChannelsForAllSpectra, reader.ChannelEnergyKeV, reader.GetSampleSpectrum().TotalCounts));
            }

            return 0;
        }

        [Verb("recipe-select", "REFDB [SEM DETECTOR KV] [--cx]  list the recipes valid for each SEM configuration with element references (RecipeValidator), then show the recipe selection for the configuration (a window: needs DISPLAY) and print the choice")]
        static int RecipeSelect(string[] args)
        {
            // "--cx" may appear anywhere and is removed before the positional arguments are read.
            var names = args.Where(a => a != "--cx").ToArray();
            // A custom configuration is used only when all three of SEM, detector and kV follow
            // the database path.
            var config = names.Length >= 4
                ? new SystemConfiguration(names[1], names[2], double.Parse(names[3], CultureInfo.InvariantCulture))
                : new SystemConfiguration("Teneo", "XFlash 6 Series", 15);

            VerbsDatabase.UseSQLite();
            var factory = new MineralReferenceDbContextFactory(Path.GetFullPath(names[0]), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            new XRayDbContextWarmup(factory).Initialize();
            var mineralService = new MineralService(new NearbyMineralFinderService());
            var validator = new RecipeValidator(factory,
                new MineralReferenceDataLoaderFactory(new ElementSpectraService(), mineralService.MineralCalculationService, new NearbyMineralFinderService(), null), null);

            // Prints one line per SEM configuration with the names of the recipes valid for it.
            foreach (var entry in validator.GetValidRecipesForAllSemConfigurations())
            {
                Console.WriteLine($"{entry.Key.SemType} / {entry.Key.XrayDetector} / {entry.Key.BeamVoltageKV.ToString(CultureInfo.InvariantCulture)} kV: {string.Join(", ", entry.Value.Select(r => r.Name))}");
            }

            // Selection uses Grid measurement mode unless "--cx" was given.
            var choice = validator.GetRecipeFromUserSelection<System.Windows.Forms.IWin32Window>(config, names[0],
                args.Contains("--cx") ? TileSet.MeasurementModes.CX : TileSet.MeasurementModes.Grid, false);
            // Item1 of the choice is the recipe id and Item2 the include-edge-particles flag.
            Console.WriteLine(choice == null ? "no recipe selected" : $"selected recipe {choice.Item1.AsGuid}, include edge particles {choice.Item2}");
            // Exit code 1 means no recipe was selected.
            return choice == null ? 1 : 0;
        }
    }
}
