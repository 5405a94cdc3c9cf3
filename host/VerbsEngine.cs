/*
 * Verbs that build the application's Autofac container through Bootstrapper and use its services:
 * they list and resolve registrations, bulk-insert, open EDS layers, load a recipe, run the logic
 * migration, read measurement data, find projects and read or delete processed results. Each verb
 * makes its own Bootstrapper in a using block, so the container is disposed when the verb ends.
 * CreateBootstrapper(string) adds the reference database at REFDB and two more registrations;
 * CreateWarmBootstrapper also initializes the warm-up before returning. Because Bootstrapper sets
 * the Entity Framework and AutoMapper configuration itself, these verbs do not call
 * VerbsDatabase.UseSQLite, although some use its MeasurementFactory, ConfigurationContext and
 * InsertSample.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Autofac;
using Autofac.Core;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Classification;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.Copying;
using Rendario.Applications.WelterenMineral.Database.MigratorService;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils;
using Welteren.BulkInsert;
using WelterenAppLib;
using WelterenMineralModel;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.RawAccess;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.Reporting;

namespace Host
{
    /// <summary>
    /// The classification engine's composition root, built as the host application builds it.
    /// </summary>
    public static class VerbsEngine
    {
        /// <summary>
        /// Builds the Bootstrapper over the program's assemblies, as the host application does.
        /// It sets the process's Entity Framework and AutoMapper configuration (the bulk-insert
        /// profile among the scanned ones), so no other set-up may run in the same process.
        /// </summary>
        public static Bootstrapper CreateBootstrapper(Action<ContainerBuilder> registerAdditionalTypes = null)
        {
            // With no extra registrations an empty action is passed; the assemblies given are
            // Bootstrapper's own and the one holding EnumExtensions.
            return new Bootstrapper(registerAdditionalTypes ?? (builder => { }),
                new[] { typeof(Bootstrapper).Assembly, typeof(Core.Shared.Utilities.Extensions.EnumExtensions).Assembly });
        }

        [Verb("engine", "[SERVICE...]  build the engine's container (Bootstrapper): list its registered services, then resolve the engine's services (or those named) and print what each resolves to")]
        static int Engine(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper())
            {
                // The ILifetimeScope is resolved to reach Autofac's ComponentRegistry, which lists
                // each registration.
                var scope = bootstrapper.Container.GetInstance<ILifetimeScope>();
                var registrations = scope.ComponentRegistry.Registrations.ToList();
                foreach (var registration in registrations)
                {
                    var services = registration.Services.Select(s => s.Description).ToList();
                    Console.WriteLine($"registered {registration.Activator.LimitType.Name}: {string.Join(", ", services)}");
                }

                // With SERVICE words, typed services whose short or full name equals a word
                // exactly are kept, once each, and unmatched words are ignored. With none, the
                // fourteen types listed are resolved.
                var serviceTypes = args.Length > 0
                    ? registrations.SelectMany(r => r.Services.OfType<IServiceWithType>()).Select(s => s.ServiceType)
                        .Where(t => args.Contains(t.Name) || args.Contains(t.FullName)).Distinct().ToArray()
                    : new[]
                    {
                        typeof(IMineralDatabase), typeof(IElementDatabase), typeof(IWelterenMineralAnalyser), typeof(IElementalAnalyser),
                        typeof(IRecipeCopier), typeof(IMapsProjectHelper), typeof(INonLinearProgress), typeof(IDbDataInserter),
                        typeof(IMineralReferenceDataLoaderFactory), typeof(IMineralService), typeof(ILogicMigration), typeof(ProjectFinderFactory),
                        typeof(ProcessedResultsFactoryFactory), typeof(IGrainBuilderFactory)
                    };
                foreach (var serviceType in serviceTypes)
                {
                    // Resolving each type here shows which implementation the container picks; a
                    // type it cannot build throws and ends the verb.
                    var instance = bootstrapper.Container.GetInstance(serviceType);
                    Console.WriteLine($"resolved {serviceType.Name} -> {instance.GetType().FullName}");
                }

                Console.WriteLine($"registrations {registrations.Count}");
            }
            return 0;
        }

        [Verb("engine-bulk", "CONFIG FOLDER ID MINERALS.csv PARTICLES.csv  insert a mineral list, a sample and its particles into FOLDER/ID.db through the engine's container (bulk inserter behind its call-logging and unit-of-work interceptors; the host's configuration database registered over the app setting)")]
        static int EngineBulk(string[] args)
        {
            // Autofac uses the latest registration for a service, so this lambda supplies
            // ConfigurationDbContext for CONFIG in place of the app setting's.
            using (var bootstrapper = CreateBootstrapper(builder => builder.Register(c => VerbsDatabase.ConfigurationContext(args[0]))))
            {
                // DataLocation is pointed at FOLDER and ID before the inserter is used, so the
                // data contexts it opens target FOLDER/ID.db.
                bootstrapper.Container.GetInstance<DataLocation>().Update(Path.GetFullPath(args[1]), args[2]);
                var inserter = bootstrapper.Container.GetInstance<IDbDataInserter>();
                Console.WriteLine($"inserter {inserter.GetType().Name}");
                VerbsDatabase.InsertSample(inserter, args[3], args[4]);
            }
            return 0;
        }

        [Verb("engine-eds-layers", "MAPSPROJECT LAYERGUID[=NAME]...  open EDS layers of a Maps project as the application does: migrate each layer's X-ray database in the background, then list its tile set (recipe, classification date, stitching, X-rays, size)")]
        static int EngineEdsLayers(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper())
            {
                // IXrayIO is resolved through the lambda only when the opener asks for it; the
                // first and third arguments are null.
                var opener = new TileSetOpenerFactory(null, () => bootstrapper.Container.GetInstance<IXrayIO>(), null, new ConsoleMessageDisplayer());
                // Each word after the project is LAYERGUID or LAYERGUID=NAME; without a name the
                // GUID text is shown as the name.
                var layers = args.Skip(1).Select(a => a.Split('='))
                    .Select(p => new TileLayer { Guid = Guid.Parse(p[0]), DisplayName = p.Length > 1 ? p[1] : p[0] }).ToList();
                // Result blocks until the background migration and reading finish; null means the
                // migration was declined, reported with exit code 1.
                var result = opener.ReadEdsLayersAndMigrate(Path.GetFullPath(args[0]), layers, null).Result;
                if (result == null)
                {
                    Console.WriteLine("migration declined");
                    return 1;
                }
                foreach (var info in result.ExistingEdsLayers.OrderBy(i => i.MapsTileLayer.DisplayName))
                {
                    // "classified" is yes exactly when the layer has a classification date.
                    Console.WriteLine($"{info.MapsTileLayer.DisplayName}: recipe {info.RecipeName}, classified {(info.ClassificationDate.HasValue ? "yes" : "no")}, stitched {info.IsStitched}, x-rays {info.XraysAvailable}, {info.Width} x {info.Height} um");
                }
                // Layers with no tile set are absent from ExistingEdsLayers, so the two counts can
                // differ.
                Console.WriteLine($"{result.ExistingEdsLayers.Count} of {layers.Count} layers have a tile set");
            }
            return 0;
        }

        /// <summary>
        /// The host's registrations over the Bootstrapper's: the mineral reference database at
        /// REFDB (the Bootstrapper's default sits in the machine's application data) and the
        /// project search's metadata reader.
        /// </summary>
        private static Bootstrapper CreateBootstrapper(string referenceDatabase)
        {
            return CreateBootstrapper(builder =>
            {
                // SingleInstance gives one reference factory per container; a missing REFDB is
                // created from the default reference data, and the cache and logic migration come
                // from the container.
                builder.Register(c => new MineralReferenceDbContextFactory(Path.GetFullPath(referenceDatabase), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData,
                    c.Resolve<IMigratedDatabaseCache>(), c.Resolve<ILogicMigration>())).As<IMineralReferenceDbContextFactory>().SingleInstance();
                // AsImplementedInterfaces registers both types under every interface they
                // implement.
                builder.RegisterType<MeasurementMigratorService>().AsImplementedInterfaces();
                builder.RegisterType<MeasurementMetadataAccessor>().AsImplementedInterfaces();
            });
        }

        /// <summary>
        /// As the host does at start: the reference database created (when missing), migrated and warmed up.
        /// </summary>
        private static Bootstrapper CreateWarmBootstrapper(string referenceDatabase)
        {
            var bootstrapper = CreateBootstrapper(referenceDatabase);
            // Initialize runs before the bootstrapper is returned, so the verbs using it start
            // with the reference database created and migrated.
            bootstrapper.Container.GetInstance<XRayDbContextWarmup>().Initialize();
            return bootstrapper;
        }

        [Verb("engine-recipe-load", "REFDB RECIPE [SEM DETECTOR KV]  load RECIPE's reference data from the mineral reference database REFDB (created when missing) through the engine's container (its recipe loader factory and reference database)")]
        static int EngineRecipeLoad(string[] args)
        {
            // SEM, DETECTOR and KV are used only when all three follow REFDB and RECIPE; KV uses
            // the invariant culture.
            var config = args.Length >= 5
                ? new SystemConfiguration(args[2], args[3], double.Parse(args[4], CultureInfo.InvariantCulture))
                : new SystemConfiguration("Teneo", "XFlash 6 Series", 15);
            using (var bootstrapper = CreateWarmBootstrapper(args[0]))
            {
                var loaderFactory = bootstrapper.Container.GetInstance<IMineralReferenceDataLoaderFactory>();
                using (var context = bootstrapper.Container.GetInstance<IMineralReferenceDbContextFactory>().Connect(DbConnectMode.ReadOnly))
                {
                    // The recipe is matched by exact name in memory; an unknown name falls back to
                    // RecipeId.EmptyRecipeId.
                    var recipeId = context.RecipesList.AsEnumerable().FirstOrDefault(r => r.Name == args[1])?.Id ?? RecipeId.EmptyRecipeId;
                    var data = loaderFactory.CreateFromMineralReferenceDatabase().LoadRecipeAndComputeVariations(context, recipeId, config);
                    Console.WriteLine(data.ValidationError != null
                        ? $"not loaded: {data.ValidationError}"
                        : $"recipe {data.RecipeName}: {data.MineralDatabaseVariations.Count} mineral variations, {data.SolidSolutions.Count} solid solutions, {data.ElementSpectra.Count} element references");
                    // A validation error gives exit code 1, otherwise 0.
                    return data.ValidationError != null ? 1 : 0;
                }
            }
        }

        [Verb("engine-logic-migrate", "FILE  run the engine's logic migration (the container's ILogicMigration) on the measurement database FILE (created and migrated when missing)")]
        static int EngineLogicMigrate(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper())
            {
                var migration = bootstrapper.Container.GetInstance<ILogicMigration>();
                Console.WriteLine($"logic migration {migration.GetType().FullName}");
                // The measurement factory creates FILE from reference data when missing, and
                // MigrateToLatest runs before Connect, so the logic migration sees the latest
                // schema.
                var factory = VerbsDatabase.MeasurementFactory(args[0], XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
                factory.MigrateToLatest();
                using (var context = factory.Connect(DbConnectMode.ReadWrite))
                {
                    migration.RunMigration(context);
                    foreach (var spectrum in context.MineralReferenceSpectra.ToList())
                    {
                        // Live times use the invariant culture; a spectrum without a mineral
                        // prints an empty name.
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: live time {1}", spectrum.Mineral?.Name, spectrum.LiveTime));
                    }

                    Console.WriteLine($"mineral spectra {context.MineralReferenceSpectra.Count()}");
                }
            }
            return 0;
        }

        [Verb("engine-measurement-read", "PROJECT TILESET  the measurement data of a Maps project's tile set as the container gives it for the data source (keyed by the data source's type)")]
        static int EngineMeasurementRead(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper())
            {
                var scope = bootstrapper.Container.GetInstance<ILifetimeScope>();
                // The project path, the TILESET GUID and the project's file name build the data
                // source, with the factory of X-ray contexts taken from the container.
                var source = new MapsDataSource(Path.GetFullPath(args[0]), Guid.Parse(args[1]), Path.GetFileNameWithoutExtension(args[0]), "Tile set",
                    scope.Resolve<IXRayDbContextFactoryFactory>());
                // The TypedParameter supplies this source for the IMeasurementDataSource
                // dependency of whatever implementation the container resolves.
                var data = scope.Resolve<IMeasurementData>(new TypedParameter(typeof(IMeasurementDataSource), source));
                Console.WriteLine($"measurement data {data.GetType().Name}");
                // Files are checked before the SEM configuration and image size are read; a
                // failure prints the error and returns 1.
                if (!data.VerifyFilesExistAndHaveValidData(out var error))
                {
                    Console.WriteLine($"not usable: {error}");
                    return 1;
                }

                var config = data.MeasurementSemConfiguration;
                var size = data.MeasurementProperties.ImageSizePixels;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} / {1} / {2} kV, {3} x {4} pixels", config.SemType, config.XrayDetector, config.BeamVoltageKV, size.Width, size.Height));
            }
            return 0;
        }

        [Verb("engine-project-find", "REFDB FOLDER [--classified] [--reporting]  the project search through the engine's container (ProjectFinderFactory): only measurements of a SEM configuration the mineral reference database REFDB supports are listed")]
        static int EngineProjectFind(string[] args)
        {
            using (var bootstrapper = CreateWarmBootstrapper(args[0]))
            {
                // ProjectFinderFactory is a delegate resolved from the container and called with
                // the absolute folder, no cancellation and the --classified flag.
                var finder = bootstrapper.Container.GetInstance<ProjectFinderFactory>()(Path.GetFullPath(args[1]), CancellationToken.None, args.Contains("--classified"));
                // ToList collects the whole project stream into one list, and Wait blocks until
                // the stream completes.
                var projects = finder.GetProjectInfo(args.Contains("--reporting")).ToList().Wait();
                foreach (var project in projects)
                {
                    Console.WriteLine($"{project.GetCombinedName()}: {project.DataSource.GetType().Name}, tileset {project.TilesetId}");
                }
                Console.WriteLine($"{projects.Count} projects");
            }
            return 0;
        }

        [Verb("engine-results", "DATAFILE.MapsMinData|PROJECT.mapsproj TILESET [X,Y...] [--delete]  the processed results of a Maps mineralogy measurement, or of a Maps project's tile set (classified with measurement-classify), through the engine's container (ProcessedResultsFactoryFactory): the state of its results folder and, when complete, the results read back from its pyramids (size, texture layers, element images, BSE and element grey levels at points); --delete deletes the results but the unchanging pyramids, and gives the state again")]
        static int EngineResults(string[] args)
        {
            using (var bootstrapper = CreateBootstrapper())
            {
                var container = bootstrapper.Container;
                var file = Path.GetFullPath(args[0]);
                // The source is picked by the ".mapsproj" ending, compared case-sensitively; only
                // a project reads args[1] as the TILESET GUID, and a .MapsMinData file is read
                // through the file handler.
                IMeasurementDataSource source = file.EndsWith(".mapsproj")
                    ? (IMeasurementDataSource)new MapsDataSource(file, Guid.Parse(args[1]), Path.GetFileNameWithoutExtension(file), "Tile set", container.GetInstance<IXRayDbContextFactoryFactory>())
                    : new MapsMineralogyDataSource(file, container.GetInstance<IMapsMineralogyDataFileHandler>().Read(file));
                var factory = container.GetInstance<ProcessedResultsFactoryFactory>()(source);
                Console.WriteLine($"results {factory.CanCreate} in {factory.DataFolder}");
                // Results are read back only when the folder's state is Complete; otherwise only
                // the state and folder print.
                if (factory.CanCreate == ProcessedResultsCreation.Complete)
                {
                    using (var results = factory.Create(container.GetInstance<IMineralDatabase>(), container.GetInstance<IElementDatabase>(), Tuple.Create(RecipeId.EmptyRecipeId, "recipe"), null))
                    {
                        var elements = results.GetEnabledElements().ToList();
                        Console.WriteLine($"{results.MineralogySize.Width} x {results.MineralogySize.Height} pixels, texture layers {string.Join(" ", results.AvailableTextureLayers().Select(l => l.Name).OrderBy(n => n))}");
                        Console.WriteLine("element images:" + string.Concat(elements.Select(z => " " + z)));
                        // One pyramid per enabled element, in the same order as elements, so the
                        // index picks the matching element when printing.
                        var elementPyramids = elements.Select(z => container.GetInstance<IPyramidInfoLoader>().LoadFromPath(new PyramidDataPaths(factory.DataFolder).PathToElementPyramid(z))).ToList();
                        // Point words are the ones containing a comma, such as "10,20"; a
                        // project's GUID has none, so Skip(1) leaves only points.
                        foreach (var point in args.Skip(1).Where(a => a.Contains(',')))
                        {
                            // "10,20" gives xy = {10, 20}; both parts must be integers, and any
                            // after the second are ignored.
                            var xy = point.Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                            var at = new System.Drawing.Point(xy[0], xy[1]);
                            Console.WriteLine($"({xy[0]}, {xy[1]}) BSE {results.GetBse(at).ToString(CultureInfo.InvariantCulture)}" + string.Concat(elementPyramids.Select((pyramid, i) =>
                            {
                                // A raw access is created and disposed for every element at every
                                // point.
                                using (var access = container.GetInstance<IRawPyramidAccessFactory>().Create(pyramid))
                                {
                                    return $", element {elements[i]} {access.GetValueAtPoint(at)}";
                                }
                            })));
                        }

                    }
                }

                // Deleting comes after the results above are disposed; the state is then read
                // again and the entries left in the folder are listed.
                if (args.Contains("--delete"))
                {
                    factory.DeleteResults();
                    // When the folder itself is gone, nothing is listed as left.
                    var left = Directory.Exists(factory.DataFolder) ? Directory.EnumerateFileSystemEntries(factory.DataFolder).Select(Path.GetFileName).OrderBy(n => n) : Enumerable.Empty<string>();
                    Console.WriteLine($"deleted: results {factory.CanCreate}, left {string.Join(" ", left)}");
                }
            }
            return 0;
        }
    }
}
