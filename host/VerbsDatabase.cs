/*
 * Verbs that create, migrate, lock, fill and read the SQLite databases: measurement databases
 * through XRayDbContextFactory, the mineral reference database, and the configuration and
 * lithotype data databases. Verbs that open Entity Framework contexts call UseSQLite first, which
 * sets the process-wide Entity Framework and AutoMapper configuration once. MeasurementFactory is
 * shared by db-migrate, db-lock, db-lock-reader and db-secondary-list, and LatestVersion reads the
 * migration version straight from SQLite. DataInserter places the bulk inserter behind a
 * unit-of-work proxy; InsertSample and ConfigurationContext are also used from VerbsEngine.
 * db-lock starts this same program under mono as a second process running db-lock-reader on the
 * same file.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac.Features.OwnedInstances;
using Castle.DynamicProxy;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Announcers;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Processors.SQLite;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.Migrations;
using Rendario.Applications.WelterenMineral.Database.SharedCommands;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Bootstrap;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using Welteren.BulkInsert;
using Welteren.BulkInsert.Implementation;
using Welteren.Configuration.Model;
using Welteren.Database;
using Welteren.LithotypeModel;
using Welteren.LithotypeModel.Infrastructure;
using Welteren.LithotypeModel.Rules;

namespace Host
{
    /// <summary>
    /// The database jobs (parts 001, 002, 032, 004 and 022's Databases): create, migrate and use the
    /// SQLite databases, wired as the host application's bootstrapper wires them.
    /// </summary>
    public static class VerbsDatabase
    {
        /// <summary>
        /// The logic migration the host registers lives in 023 (MineralLiveTimeLogicMigration); these
        /// jobs run the schema migrations only.
        /// </summary>
        public sealed class NoLogicMigration : ILogicMigration
        {
            /// <summary>
            /// Empty body: every context passed in is left untouched.
            /// </summary>
            public void RunMigration(IXRayDbContext dbContext) { }
        }

        /// <summary>
        /// Both flags are read and set only inside the lock in UseSQLite, which makes a second call
        /// a no-op.
        /// </summary>
        private static bool _sqliteConfigured;
        private static bool _mapperConfigured;

        /// <summary>
        /// As the host application's bootstrapper does, once per process.
        /// </summary>
        public static void UseSQLite()
        {
            // Locking on the type object serialises callers on any thread. A second caller finds
            // both flags set and returns without configuring anything again.
            lock (typeof(VerbsDatabase))
            {
            if (!_sqliteConfigured)
            {
                // DbConfiguration.SetConfiguration sets Entity Framework's configuration for the
                // whole process and has to happen before a context is used; the flag keeps it to a
                // single call.
                DbConfiguration.SetConfiguration(new XRayDbConfiguration());
                _sqliteConfigured = true;
            }
            if (!_mapperConfigured)
            {
                // The static Mapper.Initialize sets AutoMapper's configuration for the whole
                // process, here holding only the bulk-insert profile; the flag keeps a later call
                // from replacing it.
                AutoMapper.Mapper.Initialize(cfg => cfg.AddProfile<BulkInsertAutoMapperProfile>());
                _mapperConfigured = true;
            }
            }
        }

        public static XRayDbContextFactory MeasurementFactory(string file, XRayDbContextFactory.OnDbNotFound onDbNotFound)
        {
            // FILE is made absolute against the current directory. Each factory gets its own
            // recursion-supporting lock, wrapped for tracing, and a new
            // MigratedDatabaseCacheManager, so two factories for the same file share neither.
            return new XRayDbContextFactory(Path.GetFullPath(file), onDbNotFound, new NoLogicMigration(),
                new ReaderWriterLockSlimTrace(new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion)), new MigratedDatabaseCacheManager());
        }

        public static long LatestVersion(string file)
        {
            // A plain SQLite connection outside Entity Framework, so the version can be read
            // without the factory or its migrations.
            using (var connection = new SQLiteConnection(DBUtils.GetSQLiteConnectionString(Path.GetFullPath(file))))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT MAX(Version) FROM VersionInfo";
                    // The highest version in the migration table; ExecuteScalar's object is cast
                    // straight to long, so a table with no rows gives a DBNull that the cast
                    // rejects.
                    return (long)command.ExecuteScalar();
                }
            }
        }

        [Verb("db-migrate", "FILE  create FILE from the reference database when missing, migrate it to the latest version, print the versions")]
        static int DbMigrate(string[] args)
        {
            UseSQLite();
            // With this mode a missing FILE is created from the reference database, so the verb
            // also works on a new path.
            var factory = MeasurementFactory(args[0], XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            // A version is printed before migrating only when the file already existed; a new file
            // starts with none to show.
            if (factory.DatabaseFileExists)
            {
                Console.WriteLine($"found version {LatestVersion(args[0])}");
            }
            // Subscribed before MigrateToLatest so that the event raised while migrating is
            // printed; nothing prints if the factory starts no data migration.
            factory.OnStartDataMigration += () => Console.WriteLine("migrating " + factory.DatabaseFilePath);
            factory.MigrateToLatest();
            Console.WriteLine($"version {LatestVersion(args[0])}");
            return 0;
        }

        [Verb("db-create-old", "FILE VERSION  create FILE from the reference database migrated only up to VERSION (an older database)")]
        static int DbCreateOld(string[] args)
        {
            var file = Path.GetFullPath(args[0]);
            // The file starts as the initial reference database; the runner below then applies the
            // later migrations only as far as VERSION.
            XRayDbContextFactory.CreateInitialReferenceDatabase(file);
            using (var connection = new SQLiteConnection(DBUtils.GetSQLiteConnectionString(file)))
            {
                // The runner as Migrator builds it.
                var announcer = new TextWriterAnnouncer(s => { });
                // The Namespace filter limits the runner to the migrations in
                // InitialMREMigration's namespace.
                var runnerContext = new RunnerContext(announcer) { Namespace = typeof(InitialMREMigration).Namespace };
                var processor = new MreSQLiteProcessor(connection, new MreSQLiteGenerator { CompatibilityMode = CompatibilityMode.STRICT },
                    announcer, new Migrator.MigrationOptions { Timeout = 60 }, new SQLiteDbFactory());
                var runner = new MreMigrationRunner(typeof(InitialMREMigration).Assembly, connection, runnerContext, processor);
                // long.Parse throws on a VERSION that is not a number; the runner migrates up to
                // that target version.
                runner.MigrateUp(long.Parse(args[1]));
            }
            Console.WriteLine($"version {LatestVersion(file)}");
            return 0;
        }

        [Verb("db-reference", "FILE [SEM DETECTOR KV]  create and open the mineral reference database FILE, print its minerals and element spectra")]
        static int DbReference(string[] args)
        {
            UseSQLite();
            var factory = new MineralReferenceDbContextFactory(Path.GetFullPath(args[0]), new MigratedDatabaseCacheManager(), new NoLogicMigration());
            // Initialize runs before the first Connect, the same order the host uses at start.
            new XRayDbContextWarmup(factory).Initialize();
            // SEM, DETECTOR and KV are used only when all three are given; KV is parsed with the
            // invariant culture, so "15.5" reads the same in any locale.
            var config = args.Length >= 4
                ? new SystemConfiguration(args[1], args[2], double.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture))
                : new SystemConfiguration("Teneo", "XFlash 6 Series", 15);
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                Console.WriteLine($"minerals {context.MineralsList.Count()}");
                // The spectra come back keyed by atomic number, printed as Z in ascending order.
                var spectra = new ElementSpectraService().ReferencesForSystemConfig(context, config);
                Console.WriteLine($"element spectra for {config.SEMModel} / {config.XRayDetectorModel} / {config.BeamVoltageKeV} kV: {spectra.Count}");
                foreach (var spectrum in spectra.OrderBy(s => s.Key))
                {
                    // The printed counts are the sum of all points of that element's spectrum.
                    Console.WriteLine($"  Z={spectrum.Key} counts={spectrum.Value.Points.Sum()}");
                }
            }
            return 0;
        }

        [Verb("db-lock", "FILE [HOLD_MS]  open FILE for writing here while a second process opens it read-only (file lock and retry)")]
        static int DbLock(string[] args)
        {
            UseSQLite();
            var factory = MeasurementFactory(args[0], XRayDbContextFactory.OnDbNotFound.Throw);
            var hold = args.Length > 1 ? int.Parse(args[1]) : 1000;
            // The write transaction is open before the reader process starts, so the reader meets
            // the file while this process holds it for writing.
            using (var writer = factory.Connect(DbConnectMode.Write))
            using (var transaction = writer.OpenConnectionAndBeginTransaction())
            {
                Console.WriteLine($"writer: open, {writer.ElementReferenceSpectra.Count()} element spectra");
                // Starts this same assembly under mono with db-lock-reader and the factory's
                // absolute path; stdout is redirected so the reader's lines can be printed here.
                var reader = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(VerbsDatabase).Assembly.Location}\" db-lock-reader \"{factory.DatabaseFilePath}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // The reader's retries happen during this wait, HOLD_MS milliseconds, 1000 by
                // default.
                Thread.Sleep(hold);
                // Committing ends the write hold, so the waiting reader can open the file.
                transaction.Commit();
                // ReadToEnd blocks until the reader closes its output, so all its lines come after
                // the writer's first line.
                Console.Write(reader.StandardOutput.ReadToEnd());
                reader.WaitForExit();
                Console.WriteLine("writer: closed");
                // The reader's exit code becomes this verb's result, so a failed read shows as a
                // failed db-lock.
                return reader.ExitCode;
            }
        }

        [Verb("db-lock-reader", "FILE  (the second process of db-lock) read FILE through the read/write context manager")]
        static int DbLockReader(string[] args)
        {
            UseSQLite();
            var factory = MeasurementFactory(args[0], XRayDbContextFactory.OnDbNotFound.Throw);
            // Each wait the factory reports before a retry is printed, which shows the retries
            // while the writer holds the file.
            factory.OnConnectionRetry += wait => Console.WriteLine($"reader: retry in {wait.TotalMilliseconds} ms");
            using (var manager = new ReadWriteContextManager(factory))
            {
                Console.WriteLine($"reader: open, x-ray file {Path.GetFileName(manager.GetXrayFilenameForDbConnection())}, particle {manager.LookupParticle(Guid.Empty)?.Id.ToString() ?? "none"}");
                manager.Shutdown();
            }
            return 0;
        }

        /// <summary>
        /// The secondary lists of a measurement database made again, as the classification makes
        /// them: the old lists are cleared (SecondaryListEngine.ClearSecondaryListEntries), then the
        /// default list is made; with LIST.csv (Secondary List Name,Group Name,Mineral) also the list
        /// it names (SecondaryListEngine.CreateAllSecondaryLists) from the ranges of the
        /// measurement's classified recipe (006 RecipeLoaderFactory; every range when none), the
        /// recipe's other ranges of MINERALS.json each an entry of its solid solution.
        /// </summary>
        [Verb("db-secondary-list", "FILE [LIST.csv [MINERALS.json]]  clear the secondary lists of the measurement database FILE, create the default one (and LIST.csv's), print the lists, groups and their solid solutions")]
        static int DbSecondaryList(string[] args)
        {
            UseSQLite();
            var factory = MeasurementFactory(args[0], XRayDbContextFactory.OnDbNotFound.Throw);
            var createDefault = new CreateDefaultSecondaryListCommand();
            var engine = new WelterenMineralModel.Measurements.SecondaryListEngine(
                new WelterenMineralModel.Reporting.SecondaryLists.DemonstrationSecondaryListFactoryFactory(), createDefault, new WelterenAppLib.FileSystem());
            using (var context = factory.Connect(DbConnectMode.ReadWrite))
            using (var transaction = context.OpenConnectionAndBeginTransaction())
            {
                // Clearing and either way of creating lists share one transaction, so nothing is
                // committed until the end; a refused LIST.csv returns before Commit.
                engine.ClearSecondaryListEntries(context, transaction);
                if (args.Length > 1)
                {
                    // The first classified recipe id, or the type's default when the measurement
                    // has none.
                    var recipeId = new Rendario.Applications.WelterenMineral.Report.Query.Common.RecipeLoaderFactory(context).GetClassifiedRecipeId().FirstOrDefault();
                    // MINERALS.json is optional; without it the engine gets null.
                    var minerals = args.Length > 2 ? MineralReferenceFile.Load(args[2]).Database : null;
                    try
                    {
                        Console.WriteLine("created " + engine.CreateAllSecondaryLists(context, transaction, recipeId, minerals, Path.GetFullPath(args[1]), true));
                    }
                    catch (FileFormatException e)
                    {
                        // A FileFormatException from LIST.csv returns 1 without committing, so the
                        // clearing is not committed either.
                        Console.WriteLine("refused: " + e.Message);
                        return 1;
                    }
                }
                else
                {
                    // Without LIST.csv only the default list is made, by the same command given to
                    // the engine, on the context's raw connection inside the same transaction.
                    createDefault.Run(context.DbConnection, transaction);
                }
                transaction.Commit();
            }
            // A new read-only context after the commit, so the printout shows what was written.
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                foreach (var list in context.SecondaryLists.ToList())
                {
                    var groups = context.ReportingGroups.Where(g => g.ReportingSecondaryListId == list.Id).OrderBy(g => g.DisplayName).ToList();
                    Console.WriteLine($"{list.DisplayName}: {groups.Count} groups");
                    foreach (var group in groups)
                    {
                        // Each group is printed with the names of the solid solutions behind its
                        // entries, sorted by name.
                        Console.WriteLine($"  {group.DisplayName}: " + string.Join(" ", group.ReportingGroupEntries
                            .Select(e => e.CompositionalRange.SolidSolutionCompositionalRangeDefinition.SolidSolution.Name).OrderBy(n => n)));
                    }
                }
            }
            return 0;
        }

        public static ConfigurationDbContext ConfigurationContext(string file)
        {
            // The connection string comes from the absolute path; the Migrator is anchored on the
            // configuration model's InitialMigration, and a NullMigratedDatabaseCache is passed as
            // the cache.
            return DBUtils.Connect(Path.GetFullPath(file), false, (a, b) => ConfigurationDbContext.Factory(a, b),
                new DatabaseMigrationManager(new NullMigratedDatabaseCache()), new Migrator(typeof(Welteren.Configuration.Model.Migrations.InitialMigration)));
        }

        public static DataDbContext DataContext(string file)
        {
            // Same as ConfigurationContext, but for the lithotype data model, with its own
            // InitialMigration.
            return DBUtils.Connect(Path.GetFullPath(file), false, (a, b) => DataDbContext.Factory(a, b),
                new DatabaseMigrationManager(new NullMigratedDatabaseCache()), new Migrator(typeof(Welteren.LithotypeModel.Migrations.InitialMigration)));
        }

        /// <summary>
        /// DbDataInserter behind the unit-of-work interceptor, as the bootstrapper registers it.
        /// </summary>
        public static IDbDataInserter DataInserter(string configFile, string folder, string id)
        {
            var dataLocation = new DataLocation();
            // DbFile is read inside the factory lambda each time the interceptor asks for a
            // context, so updating this DataLocation later moves where data is written.
            dataLocation.Update(Path.GetFullPath(folder), id);
            // The same locators go to the interceptor and, for data, to ActiveDataDbContext, which
            // is how the inserter reaches the context the interceptor provides.
            var dataLocator = new ThreadStaticServiceLocator<IDataDbContext>();
            var configLocator = new ThreadStaticServiceLocator<IConfigurationDbContext>();
            // Each factory opens a new context and wraps it in Owned with a NoLifetime, whose
            // Dispose is empty.
            var interceptor = new UnitOfWorkInterceptor(
                () => new Owned<DataDbContext>(DataContext(dataLocation.DbFile), new NoLifetime()), dataLocator,
                () => new Owned<ConfigurationDbContext>(ConfigurationContext(configFile), new NoLifetime()), configLocator,
                dataLocation);
            // Castle DynamicProxy makes every IDbDataInserter call pass through the interceptor
            // before it reaches DbDataInserter.
            return new ProxyGenerator().CreateInterfaceProxyWithTarget<IDbDataInserter>(
                new DbDataInserter(new ActiveDataDbContext(dataLocator)), interceptor);
        }

        private sealed class NoLifetime : IDisposable
        {
            public void Dispose() { }
        }

        [Verb("db-bulk", "CONFIG FOLDER ID MINERALS.csv PARTICLES.csv  insert a mineral list, a sample and its particles into FOLDER/ID.db")]
        static int DbBulk(string[] args)
        {
            UseSQLite();
            var inserter = DataInserter(args[0], args[1], args[2]);
            InsertSample(inserter, args[3], args[4]);
            return 0;
        }

        /// <summary>Inserts a mineral list (MINERALS.csv), a sample and its particles (PARTICLES.csv) through the inserter.</summary>
        internal static void InsertSample(IDbDataInserter inserter, string mineralsCsv, string particlesCsv)
        {
            // MINERALS.csv: Class;Group;MineralName;MineralVariety per line.
            var listId = Guid.NewGuid();
            // Blank lines are skipped. Each other line must split into at least four fields:
            // "A;B;C;D" gives Class A, Group B, MineralName C, MineralVariety D, and fields after
            // the fourth are ignored. Each mineral gets a new Guid.
            var minerals = File.ReadAllLines(mineralsCsv).Where(l => l.Trim().Length > 0).Select(l => l.Split(';')).Select(f => new Welteren.BulkInsert.Mineral
            {
                Id = Guid.NewGuid(), Class = f[0], Group = f[1], MineralName = f[2], MineralVariety = f[3]
            }).ToArray();
            inserter.InsertMineralList(new MineralList { Id = listId, Minerals = minerals });
            var sampleId = Guid.NewGuid();
            // The sample is named after PARTICLES.csv without its extension and points at the list
            // just inserted.
            inserter.AddSample(new Welteren.BulkInsert.Classification { Id = sampleId, Name = Path.GetFileNameWithoutExtension(particlesCsv), CreationDate = DateTime.Now, MineralListId = listId });
            // PARTICLES.csv: one particle per line, MineralName=pixels pairs separated by ';'.
            var byName = minerals.ToDictionary(m => m.MineralName);
            // For example "Quartz=3;Calcite=2" gives two mineral layers named by those minerals'
            // Guids, with 3 x 1 and 2 x 1 images of ones. A name not in MINERALS.csv throws
            // KeyNotFoundException.
            var particles = File.ReadAllLines(particlesCsv).Where(l => l.Trim().Length > 0).Select(line => new Welteren.BulkInsert.Particle
            {
                ImageLayers = line.Split(';').Select(pair => pair.Split('=')).Select(p => new ImageLayer
                {
                    ImageType = ImageLayer.ImageTypeEnum.Mineral,
                    LayerName = byName[p[0].Trim()].Id.ToString(),
                    Intensities = Pixels(int.Parse(p[1]))
                }).ToArray()
            }).ToArray();
            inserter.AddParticles(new AddParticlesRequest { ClassificationId = sampleId, Particles = particles });
            // The list is read back through the inserter, so the count shown is what the database
            // holds.
            Console.WriteLine($"mineral list {listId}: {inserter.LoadMineralList(listId).Minerals.Length} minerals");
            Console.WriteLine($"sample {sampleId}: {particles.Length} particles");
        }

        private static float[,] Pixels(int count)
        {
            // A count-by-1 image filled with 1s, so the pixel count is the layer's area; 0 gives
            // an empty image and a negative count throws OverflowException.
            var image = new float[count, 1];
            for (var i = 0; i < count; i++)
            {
                image[i, 0] = 1;
            }
            return image;
        }

        [Verb("db-lithotype", "CONFIG DATA  migrate the configuration and lithotype databases, list the default ternary rule sets and classify each sample's particles by them")]
        static int DbLithotype(string[] args)
        {
            UseSQLite();
            using (var config = ConfigurationContext(args[0]))
            using (var data = DataContext(args[1]))
            {
                // Rule sets keyed by name, built from the configuration and the data database's
                // minerals.
                var ruleSets = new SupportedRuleSets(config).GetAllRuleSets(data.Minerals.ToList());
                foreach (var stored in config.RuleSets.GetAll())
                {
                    Console.WriteLine($"rule set {stored.Name}: {string.Join(", ", stored.Lithologies.Select(l => l.Name))}");
                }
                // Include loads the particles and their image layers together with the samples, so
                // LithologyDistribution works on loaded data.
                foreach (var sample in data.Classifications.Include(c => c.Particles.Select(p => p.ImageLayers)).ToList())
                {
                    foreach (var ruleSet in ruleSets)
                    {
                        // Each lithology's share is formatted as a whole percentage in the current
                        // culture, for example 0.25 as 25 with its percent sign.
                        var distribution = sample.LithologyDistribution(ruleSet.Value)
                            .Select(d => $"{d.Item1.Name} {d.Item2:P0}");
                        Console.WriteLine($"{sample.Name} by {ruleSet.Key}: {string.Join(", ", distribution)}");
                    }
                }
            }
            return 0;
        }
    }
}
