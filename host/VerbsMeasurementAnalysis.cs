/*
 * Verbs that drive the mineral engine from the command line, each building its own Autofac-based
 * bootstrapper that adds the host's registrations and the mineral reference database, and
 * disposing it when done. A tile set is reached through a MapsDataSource built from the project
 * path and tile set id. That source feeds either the DataLoader factory, which classifies or loads
 * results, or the measurement database factory, which the verbs read and write directly.
 * measurement-classify records reclassify actions, runs the classification and prints counts from
 * the stored result. measurement-load and ClassifiedMinerals load results back. measurement-quant
 * and grain-quant first check through ClassifiedMeasurement that a recipe is stored, then quantify
 * and print weight percents. mre-mineral-classifiable edits a single mineral in the reference
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Classification;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.Utils.Bootstrap;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenAppLib;
using WelterenMineralModel;
using WelterenMineralModel.Classification;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.Renderers;
using WelterenMineralModel.Measurements;
using Welteren.Math.CurveFitting;
using Welteren.SpectrumProcessing;
using WelterenMineralModel.Measurements.ElementQuant;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.Measurements.SumSpectrum;

namespace Host
{
    /// <summary>
    /// The classification of a measurement (part 023): a tile set made with measurement-make classified against a
    /// recipe and stored (DataLoader running MeasurementAnalyser.Analyse), its results loaded back, and the element
    /// quantification on the stored result (sum spectrum per phase, long-count grains), all through the engine's container.
    /// </summary>
    public static class VerbsMeasurementAnalysis
    {
        /// <summary>
        /// The host shows no tiles, so it keeps no empty-tile cache to clear.
        /// </summary>
        private sealed class NoTileView : IEmptyTileManager
        {
            public void Clear()
            {
            }

            /// <summary>
            /// Reports every tile as not all black, whatever the layer, level, column or row.
            /// </summary>
            public bool IsTileContentAllBlack(LayerToShow layer, int level, int column, int row) => false;
        }

        /// <summary>
        /// The engine's container with the host's registrations: the mineral reference database at REFDB.
        /// </summary>
        private static Bootstrapper CreateBootstrapper(string referenceDatabase)
        {
            // The callback adds registrations to the engine's own builder before the container is
            // built.
            var bootstrapper = VerbsEngine.CreateBootstrapper(builder =>
            {
                // The path is made absolute so the factory does not depend on the working
                // directory, and the not-found mode passed is
                // CreateAndPopulateWithDefaultMineralReferenceData. SingleInstance gives one
                // factory per container, shared by every resolution.
                builder.Register(c => new MineralReferenceDbContextFactory(Path.GetFullPath(referenceDatabase), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData,
                    c.Resolve<IMigratedDatabaseCache>(), c.Resolve<ILogicMigration>())).As<IMineralReferenceDbContextFactory>().SingleInstance();
                // The host's own: the measurement's data loader and its message display.
                builder.RegisterType<DataLoader>();
                // The analyser's factory parameters (the data source) reach the measurement data it depends on.
                builder.RegisterType<MeasurementAnalyser>().OnPreparing(AutofacExtensions.ForwardFactoryParameters);
                builder.RegisterType<ConsoleMessageDisplayer>().AsImplementedInterfaces();
                // AsImplementedInterfaces makes NoTileView the container's IEmptyTileManager.
                builder.RegisterType<NoTileView>().AsImplementedInterfaces();
                // The classification's services the Bootstrapper registers nowhere.
                builder.RegisterType<ResultImagesBuilderFactory>().AsImplementedInterfaces();
                builder.RegisterType<PreAnalysisChecker>().AsImplementedInterfaces();
                builder.RegisterType<SecondaryListEngine>().AsImplementedInterfaces();
                builder.RegisterType<SumSpectrumElementQuantificationService>().AsImplementedInterfaces();
                builder.RegisterType<LongCountGrainQuantService>().AsImplementedInterfaces();
                builder.RegisterType<GaussianPeakFit>().AsImplementedInterfaces();
                builder.RegisterType<CurveFitFactory>().AsImplementedInterfaces();
                builder.RegisterType<ElementalRequantificationBasedOnConfigPass>().AsImplementedInterfaces();
                builder.RegisterType<System.IO.Abstractions.FileSystem>().As<System.IO.Abstractions.IFileSystem>();
                builder.RegisterType<PorosityImageGenerator>().AsImplementedInterfaces();
                // A single cache per container; RenderSinkFactory below resolves this same
                // instance.
                builder.RegisterType<PyramidImageCache>().AsSelf().SingleInstance();
                builder.RegisterType<PyramidRenderer>().AsImplementedInterfaces();
                // Registered only as IRenderer, not under its other interfaces.
                builder.RegisterType<SpectralMatchRenderer>().As<IRenderer>();
                builder.RegisterType<MineralRenderer>().AsImplementedInterfaces();
                builder.RegisterType<CountRateRenderer>().AsImplementedInterfaces();
                builder.RegisterType<PyramidDataLoader>().AsImplementedInterfaces();
                // The sink factory gets one constructor delegate for grayscale pyramids and one
                // for colour pyramids, both handed the shared cache.
                builder.Register(c => new RenderSinkFactory((path, size, cache) => new GrayScalePyramid(path, size, cache),
                    (path, size, cache) => new ColourPyramid(path, size, cache), c.Resolve<PyramidImageCache>())).AsImplementedInterfaces();
            });
            // The warm-up runs once the container exists and before any verb uses it, so every
            // caller gets a bootstrapper already initialised.
            bootstrapper.Container.GetInstance<XRayDbContextWarmup>().Initialize();
            return bootstrapper;
        }

        /// <summary>
        /// Builds the tile set's data source (absolute project path, parsed tile set id, project
        /// file name without extension as the name, label "Tile set"). It then calls the
        /// container's DataLoader.Factory delegate with that source and the engine's mineral,
        /// element and analyser services. A TILESET that is not a GUID throws here.
        /// </summary>
        private static DataLoader CreateDataLoader(Bootstrapper bootstrapper, string project, string tileSet)
        {
            var container = bootstrapper.Container;
            var source = new MapsDataSource(Path.GetFullPath(project), Guid.Parse(tileSet), Path.GetFileNameWithoutExtension(project), "Tile set",
                container.GetInstance<IXRayDbContextFactoryFactory>());
            return container.GetInstance<DataLoader.Factory>()(source, container.GetInstance<IMineralDatabase>(), container.GetInstance<IElementDatabase>(),
                container.GetInstance<IWelterenMineralAnalyser>(), container.GetInstance<IElementalAnalyser>());
        }

        /// <summary>
        /// Builds the same data source only to learn its DataFolder, then returns a factory for the
        /// measurement database in that folder; each call builds a new source and factory.
        /// </summary>
        private static IXRayDbContextFactory MeasurementDatabase(Bootstrapper bootstrapper, string project, string tileSet)
        {
            var source = new MapsDataSource(Path.GetFullPath(project), Guid.Parse(tileSet), Path.GetFileNameWithoutExtension(project), "Tile set",
                bootstrapper.Container.GetInstance<IXRayDbContextFactoryFactory>());
            return bootstrapper.Container.GetInstance<IXRayDbContextFactoryFactory>().CreateFactoryForMeasurementDb(source.DataFolder);
        }

        [Verb("mre-mineral-classifiable", "DB MINERAL G/CM3  make a mineral classifiable as the recipe loader requires: set its density property and, when it has none, give it a solid solution of its own (not a series, the mineral its only end member); save")]
        static int MreMineralClassifiable(string[] args)
        {
            using (var mre = VerbsMre.Open(args[0]))
            {
                // Single throws when no mineral, or more than one, has this exact name.
                var mineral = mre.Mineral.GetAll().Single(m => m.Name == args[1]);
                var property = mineral.ListProperties.FirstOrDefault(p => p.PropertyDescriptor.Name == "Density");
                if (property == null)
                {
                    mineral.AddNewProperty(mre.PropertyDescriptor.GetMineralPropertyDescriptors().Single(d => d.Name == "Density"), false);
                    // The new property is taken as the last entry of ListProperties after
                    // AddNewProperty.
                    property = mineral.ListProperties.Last();
                }

                // Parsed with invariant culture, so the density is written as "2.65" on any
                // locale.
                property.Value = double.Parse(args[2], CultureInfo.InvariantCulture);
                // A solid solution is only created when none has the mineral's name; an existing
                // one is left as it is. The new one is not a series, has the mineral as its only
                // end member, and uses the default category palette.
                if (!mre.SolidSolution.NameExists(mineral.Name))
                {
                    var solidSolution = new SolidSolution(mineral.Name, mineral.DanaGroupCategory) { Series = false };
                    solidSolution.ListEndMembers.Add(mineral);
                    mre.SolidSolution.CreateSolidSolution(solidSolution, mre.CategoryPalette.GetDefaultPalette());
                }

                mre.SaveChanges();
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: density {1} g/cm3, solid solution {2}", mineral.Name, property.Value, mineral.Name));
            }
            return 0;
        }

        [Verb("measurement-classify", "REFDB PROJECT TILESET RECIPE [--cancel] [--region X,Y,W,H]... [--action ACTION[=PARAMETER]]...  classify a tile set (made with measurement-make) against RECIPE of the mineral reference database REFDB and store the result (DataLoader, MeasurementAnalyser.Analyse); print the classified points per mineral, particles and grains. --cancel: cancel the running classification at once; --region: classify only the points in these regions (pixels), as a user's request to reclassify a region; --action: first record a reclassify action of the tile set (RequestedReclassifyActions: InvalidatePreviousResults, ParticleSplittingConfiguration, GeneratePorosityPyramid, PorosityAndRoiPreviewFragments, ClearPreviousPorosityPyramid)")]
        static int MeasurementClassify(string[] args)
        {
            // Collects every argument that directly follows one equal to name, so "--region
            // 0,0,8,8 --region 4,4,2,2" gives two values; i > 0 keeps args[i - 1] in range.
            string[] Options(string name) => args.Where((a, i) => i > 0 && args[i - 1] == name).ToArray();
            // Each value must be four comma-separated integers: "10,20,30,40" becomes a rectangle
            // at x 10, y 20, 30 wide and 40 high. Fewer than four numbers throw.
            var regions = Options("--region").Select(r => r.Split(',').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToArray())
                .Select(r => new System.Drawing.Rectangle(r[0], r[1], r[2], r[3])).ToList();
            using (var bootstrapper = CreateBootstrapper(args[0]))
            {
                RecipeId recipeId;
                using (var context = bootstrapper.Container.GetInstance<IMineralReferenceDbContextFactory>().Connect(DbConnectMode.ReadOnly))
                {
                    // AsEnumerable brings the recipe list into memory before matching names;
                    // Single throws when no recipe, or more than one, has the name RECIPE.
                    recipeId = context.RecipesList.AsEnumerable().Single(r => r.Name == args[3]).Id;
                }

                // The actions the application records for the tile set when a user asks for a reclassification.
                using (var context = MeasurementDatabase(bootstrapper, args[1], args[2]).Connect(DbConnectMode.Write))
                {
                    // Splitting into at most two parts keeps any '=' in the parameter: "A=x=y"
                    // gives action "A" with parameter "x=y", and an action without '=' gets a null
                    // parameter.
                    foreach (var action in Options("--action").Select(a => a.Split(new[] { '=' }, 2)))
                    {
                        // Enum.Parse is case-sensitive and throws on a name the enum does not
                        // have, before anything is saved.
                        context.RequestedReclassifyActions.Add(new ReclassifyActions(Guid.Parse(args[2]),
                            (ReclassifyActions.ReclassifyAction)Enum.Parse(typeof(ReclassifyActions.ReclassifyAction), action[0]), action.Length > 1 ? action[1] : null));
                    }
                    // The actions are committed before the data loader is created and processing
                    // starts.
                    context.SaveChanges();
                }

                var loader = CreateDataLoader(bootstrapper, args[1], args[2]);
                // A tile set the loader refuses stops the verb with its reason and exit code 1,
                // before any processing.
                if (!loader.MeasurementOkToLoad(out var error))
                {
                    Console.WriteLine($"not usable: {error}");
                    return 1;
                }

                // Runs with no progress display and an empty scale callback. The regions are
                // passed only when at least one --region was given; otherwise null is passed
                // instead of an empty list.
                var task = loader.ProcessDataAsync(recipeId, new NullProgressDisplay(), scale => { }, ".msa", 0, null, regions.Count > 0 ? regions : null);
                if (args.Contains("--cancel"))
                {
                    // The cancel is awaited synchronously but the classification task is not; the
                    // line reports IsFaulted as it stands once the cancel returns, along with the
                    // loader's IsPendingCancel.
                    loader.CancelProcessingAsync().Wait();
                    Console.WriteLine($"cancelled: classification {(task.IsFaulted ? "failed" : "ended")}, pending cancel {loader.IsPendingCancel}");
                }
                else
                {
                    // Without --cancel, blocks until the loader's background thread ends, so the
                    // reads below see the finished result.
                    loader.WaitForBackgroundThreadToTerminate();
                }

                // A fresh read-only connection, opened after processing has stopped.
                using (var context = MeasurementDatabase(bootstrapper, args[1], args[2]).Connect(DbConnectMode.ReadOnly))
                {
                    var tileSet = context.TileSets.First();
                    // Prints the RECIPE argument rather than the stored id, and "no recipe" when
                    // the tile set has no ClassifiedRecipeId.
                    Console.WriteLine($"classified with {(tileSet.ClassifiedRecipeId == null ? "no recipe" : args[3])}");
                    // Include loads each point's dominant compositional range with it; ToList
                    // brings them into memory so the grouping by friendly name and the ordering by
                    // name run client-side.
                    foreach (var mineral in context.PixelClassifications.Include(p => p.DominantCompositionalRange).ToList()
                                 .GroupBy(p => p.DominantCompositionalRange.GetTypeSafeId.AsFriendlyString()).OrderBy(g => g.Key))
                    {
                        Console.WriteLine($"  {mineral.Key}: {mineral.Count()} points");
                    }

                    Console.WriteLine($"particles {context.Particles().Count()}, grains {context.Grains().Count()}, sum spectra {context.SumSpectrumMetadata.Count()}");
                    // The element images' quantification: the element concentrations of the measured points.
                    Console.WriteLine($"element concentrations {context.QuantifiedElements.Count()} of {context.QuantifiedElements.Select(e => e.Id).Distinct().Count()} points");
                }
            }
            return 0;
        }

        [Verb("measurement-load", "REFDB PROJECT TILESET  load a classified tile set's results back (DataLoader.TryLoadData): the recipe, the minerals with pyramids, the image size")]
        static int MeasurementLoad(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper(args[0]))
            {
                var loader = CreateDataLoader(bootstrapper, args[1], args[2]);
                // A null result skips Dispose in the using and ends the verb with 0 below.
                using (var results = LoadResults(loader))
                {
                    // The results' state is the answer: nothing to load is no failure of the loading.
                    if (results == null)
                    {
                        return 0;
                    }

                    // A null classified recipe prints an empty name rather than throwing.
                    Console.WriteLine($"recipe {loader.GetClassifiedRecipe()?.Name}, {results.MeasurementProperties.ImageSizePixels.Width} x {results.MeasurementProperties.ImageSizePixels.Height} pixels");
                    foreach (var range in results.EnabledCompositionalRanges)
                    {
                        Console.WriteLine($"  {range.AsFriendlyString()}");
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// A classified tile set's results loaded back as the application loads them (DataLoader.TryLoadData, which loads
        /// the classified recipe's minerals into the engine's mineral database); null, after saying why, when they do not load.
        /// </summary>
        private static MeasurementResults LoadResults(DataLoader loader)
        {
            var progress = new NullProgressDisplay();
            // On failure the reason is taken from the progress display's CurrentStateText, which
            // the loader is given to fill in.
            if (loader.TryLoadData(out var results, false, progress))
            {
                return results;
            }

            Console.WriteLine($"not loaded: {progress.CurrentStateText}");
            return null;
        }

        /// <summary>
        /// The mineral database a measurement was classified with (against the mineral reference database REFDB), loaded
        /// from its data folder as measurement-load loads it; null, after saying why, when its results do not load. The
        /// data folder is PROJECT's folder/PluginData/PLUGIN/TILESET (MapsDataSource.GetDataFolder).
        /// </summary>
        internal static IMineralDatabase ClassifiedMinerals(string referenceDatabase, string dataFolder, Guid tileSet)
        {
            // Three levels up from PROJECT/PluginData/PLUGIN/TILESET: ".../proj/PluginData/P/T"
            // gives ".../proj", where the project file is expected as project.mapsproj.
            var projectFolder = Path.GetFullPath(Path.Combine(dataFolder, "..", "..", ".."));
            // The bootstrapper configures AutoMapper for the process (its profiles the database set-up's among them), replacing
            // what the reports' database set-up configured, as its comment says (AutoMapper 8 refuses a second configuration).
            AutoMapper.Mapper.Reset();
            using (var bootstrapper = CreateBootstrapper(referenceDatabase))
            using (var results = LoadResults(CreateDataLoader(bootstrapper, Path.Combine(projectFolder, "project.mapsproj"), tileSet.ToString())))
            {
                // The mineral database is resolved while the results and bootstrapper are still
                // open; both are disposed as the method returns.
                return results == null ? null : bootstrapper.Container.GetInstance<IMineralDatabase>();
            }
        }

        [Verb("measurement-quant", "REFDB PROJECT TILESET  quantify the elements of each phase of a classified tile set from its stored sum spectra (MeasurementSumSpectrumReanalyser, MeasurementQuantService) and print the stored weight percents")]
        static int MeasurementQuant(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper(args[0]))
            {
                var container = bootstrapper.Container;
                // A tile set with no classified recipe has already been reported, and ends the
                // verb with exit code 1.
                var database = ClassifiedMeasurement(bootstrapper, args[1], args[2]);
                if (database == null)
                {
                    return 1;
                }
                // Initialise binds the service to this measurement database before the reanalyser
                // uses it; ForceQuant is waited on synchronously, and the service is disposed
                // before the assays are printed.
                using (var quantService = container.GetInstance<ISumSpectrumElementQuantificationService>())
                {
                    quantService.Initialise(database);
                    new MeasurementSumSpectrumReanalyser(container.GetInstance<IWelterenMineralAnalyser>(), quantService, 0, container.GetInstance<IMineralDatabase>())
                        .ForceQuant(database).Wait();
                }

                // Reads the assays back through a new read-only connection, so what prints is what
                // was stored.
                PrintAssays(database);
            }
            return 0;
        }

        [Verb("grain-quant", "REFDB PROJECT TILESET  quantify each long-acquisition grain of a classified tile set from its fused X-rays (LongCountGrainQuantService) and print the stored weight percents")]
        static int GrainQuant(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper(args[0]))
            {
                var container = bootstrapper.Container;
                var database = ClassifiedMeasurement(bootstrapper, args[1], args[2]);
                if (database == null)
                {
                    return 1;
                }
                var service = container.GetInstance<ILongCountGrainQuantService>();
                // Order matters: the service's own sum spectrum quantification service is bound to
                // the database first, then the grain service itself, then all grains are computed.
                service.SumSpectrumQuantService.Initialise(database);
                service.Initialize(database);
                service.ComputeAllGrainQuantification(new NullProgressDisplay());

                using (var context = database.Connect(DbConnectMode.ReadOnly))
                {
                    // Counts the grains flagged for long acquisition against all grains of the
                    // measurement.
                    Console.WriteLine($"long-acquisition grains {context.GrainProperties.Count(g => g.IsLongAcquisition)} of {context.Grains().Count()}");
                    // Maps each grain id to its phase's friendly name; ToDictionary throws on a
                    // repeated id, and each quantified grain below is looked up by its id.
                    var phases = context.Grains().ToDictionary(g => g.Id, g => g.CompositionalRange.GetTypeSafeId.AsFriendlyString());
                    foreach (var grain in context.GrainElementQuants.ToList().GroupBy(q => q.GrainId))
                    {
                        // One line per grain with its elements in atomic-number order, each as
                        // symbol and weight percent to two decimals, so 12.3456 prints as
                        // "12.35%".
                        Console.WriteLine($"grain {grain.Key} ({phases[grain.Key]}): " + string.Join(", ", grain.OrderBy(q => q.AtomicNumber)
                            .Select(q => string.Format(CultureInfo.InvariantCulture, "{0} {1:F2}%", QSPeriodicTable.GetElement(q.AtomicNumber).Symbol, q.WeightPercent))));
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The measurement database of a classified tile set, with the classified recipe taken by the mineral database (as
        /// the results are loaded); null, after saying so, when the tile set is not classified.
        /// </summary>
        private static IXRayDbContextFactory ClassifiedMeasurement(Bootstrapper bootstrapper, string project, string tileSet)
        {
            var database = MeasurementDatabase(bootstrapper, project, tileSet);
            using (var context = database.Connect(DbConnectMode.ReadOnly))
            {
                // First throws when the measurement database holds no tile set; a tile set without
                // a classified recipe gives null.
                if (context.TileSets.First().ClassifiedRecipeId == null)
                {
                    Console.WriteLine("not classified");
                    return null;
                }
            }

            // The returned recipe is discarded; the call is made for its effect on the container's
            // mineral database, which the quant verbs resolve afterwards.
            CreateDataLoader(bootstrapper, project, tileSet).GetClassifiedRecipe();
            return database;
        }

        private static void PrintAssays(IXRayDbContextFactory database)
        {
            using (var context = database.Connect(DbConnectMode.ReadOnly))
            {
                // Range ids mapped to friendly names; ToList brings the ranges into memory before
                // the names are formed.
                var ranges = context.CompositionalRanges.ToList().ToDictionary(r => r.Id, r => r.GetTypeSafeId.AsFriendlyString());
                foreach (var phase in context.CompositionalRangeAssays.ToList().GroupBy(a => a.CompositionalRangeId))
                {
                    // An assay group whose range id is not in the map prints its raw id. Elements
                    // are ordered by atomic number, each with its percentage to two decimals.
                    Console.WriteLine($"{(ranges.TryGetValue(phase.Key, out var name) ? name : phase.Key.ToString())}: " + string.Join(", ", phase.OrderBy(a => a.AtomicNumber)
                        .Select(a => string.Format(CultureInfo.InvariantCulture, "{0} {1:F2}%", QSPeriodicTable.GetElement(a.AtomicNumber).Symbol, a.Percentage))));
                }
            }
        }
    }
}
