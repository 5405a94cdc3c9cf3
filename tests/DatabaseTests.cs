/*
 * Covers migrations, reference-data queries, cross-process locking, secondary reporting lists,
 * bulk insertion and lithotype rule sets, all on SQLite files in a temp folder owned by each test
 * instance. Many tests call host verbs in-process through Run and then read the resulting files
 * back through contexts, through raw SQL with Scalar, or through Exec-made rows. LatestMigration
 * is computed once by reflection and is the version that every fully migrated database must
 * report. The constructor selects SQLite. Dispose releases the database locks and pools before
 * deleting the folder, and ignores a folder that is still held.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using FluentMigrator;
using Host;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.Migrations;
using Rendario.Applications.WelterenMineral.Database.SharedCommands;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Welteren.BulkInsert;
using Welteren.LithotypeModel.Rules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs of the database layer (001, 002, 032, 004, 022's Databases) on databases made in a temp folder.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format keeps the folders of concurrent test instances apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dbtests-" + Guid.NewGuid().ToString("N"));

        public DatabaseTests()
        {
            Directory.CreateDirectory(_dir);
            VerbsDatabase.UseSQLite();
        }

        public void Dispose()
        {
            // Locks and pooled connections are released first so that the recursive delete does
            // not meet files that are still open.
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Inside this class, File means this path helper, so the file APIs are written out in full
        /// as System.IO.File.
        /// </summary>
        private string File(string name) => Path.Combine(_dir, name);

        /// <summary>
        /// Looks only at types in the exact namespace of InitialMREMigration, not in its
        /// sub-namespaces, takes each one's MigrationAttribute, drops the types that have none, and
        /// keeps the highest Version; Max throws if no migration is found.
        /// </summary>
        private static readonly long LatestMigration = typeof(InitialMREMigration).Assembly.GetTypes()
            .Where(t => t.Namespace == typeof(InitialMREMigration).Namespace)
            .Select(t => t.GetCustomAttributes(typeof(MigrationAttribute), false).Cast<MigrationAttribute>().FirstOrDefault())
            .Where(a => a != null).Max(a => a.Version);

        /// <summary>
        /// Returns the verb's exit code, so the tests assert 0 themselves.
        /// </summary>
        private static int Run(params string[] args) => Program.Main(args);

        /// <summary>
        /// Opens a fresh connection for each query, so it sees whatever the verbs committed;
        /// Convert.ToInt64 accepts whichever numeric type SQLite returns for COUNT.
        /// </summary>
        private static long Scalar(string file, string sql)
        {
            using (var connection = new SQLiteConnection(DBUtils.GetSQLiteConnectionString(file)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return Convert.ToInt64(command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void NewDatabaseIsCreatedFromTheReferenceAndMigratedToTheLatestVersion()
        {
            // With this mode a missing file is created and filled with the default mineral
            // reference data, instead of causing an error.
            var factory = VerbsDatabase.MeasurementFactory(File("XRayData.db"), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            factory.MigrateToLatest();

            Assert.Equal(LatestMigration, VerbsDatabase.LatestVersion(factory.DatabaseFilePath));
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                // The element spectra the migrations import from the embedded CSV files.
                Assert.Equal(295, context.ElementReferenceSpectra.Count());
            }
        }

        [Fact]
        public void OlderDatabaseIsMigratedAndIsRejectedUntilThen()
        {
            var file = File("old.db");
            // db-create-old builds a database that stops at migration 201806191410, which is the
            // version the cancellation test checks later.
            Assert.Equal(0, Run("db-create-old", file, "201806191410"));
            var factory = VerbsDatabase.MeasurementFactory(file, XRayDbContextFactory.OnDbNotFound.Throw);

            // Connecting is refused while the database is behind the latest migration.
            Assert.Throws<InvalidDatasetException>(() => factory.Connect(DbConnectMode.ReadOnly));
            factory.MigrateToLatest();
            Assert.Equal(LatestMigration, VerbsDatabase.LatestVersion(file));
            // Opening and disposing a context is the whole check: after migration, connecting no
            // longer throws.
            using (factory.Connect(DbConnectMode.ReadOnly)) { }
        }

        [Fact]
        public void DatabaseFromNewerSoftwareIsNotMigrated()
        {
            var file = File("newer.db");
            VerbsDatabase.MeasurementFactory(file, XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData).MigrateToLatest();
            using (var connection = new SQLiteConnection(DBUtils.GetSQLiteConnectionString(file)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Adding a VersionInfo row one above the highest known migration makes the
                    // database look as if newer software wrote it, so migrating must refuse it.
                    command.CommandText = "INSERT INTO VersionInfo (Version) VALUES (@v)";
                    command.Parameters.AddWithValue("@v", LatestMigration + 1);
                    command.ExecuteNonQuery();
                }
            }

            var factory = VerbsDatabase.MeasurementFactory(file, XRayDbContextFactory.OnDbNotFound.Throw);
            Assert.Throws<InvalidDatasetException>(() => factory.MigrateToLatest());
        }

        [Fact]
        public void CancelledMigrationLeavesTheDatabaseAsItWas()
        {
            var file = File("cancel.db");
            Run("db-create-old", file, "201806191410");
            var factory = VerbsDatabase.MeasurementFactory(file, XRayDbContextFactory.OnDbNotFound.Throw);
            // The handler cancels every migration this factory is about to run.
            factory.MigrationIsAboutToHappen += (sender, e) => e.CancelMigration = true;

            Assert.Throws<OperationCanceledException>(() => factory.MigrateToLatest());
            // The version is still the one db-create-old wrote, so the cancellation left no
            // migration behind.
            Assert.Equal(201806191410, VerbsDatabase.LatestVersion(file));
        }

        [Fact]
        public void MissingDatabaseIsAnErrorWhenItMustExist()
        {
            var factory = VerbsDatabase.MeasurementFactory(File("none.db"), XRayDbContextFactory.OnDbNotFound.Throw);
            Assert.Throws<InvalidDatasetException>(() => factory.MigrateToLatest());
            // With OnDbNotFound.Throw, the failed migration creates no file.
            Assert.False(factory.DatabaseFileExists);
        }

        [Fact]
        public void ReferenceDatabaseGivesTheElementSpectraOfOneConfiguration()
        {
            var factory = new MineralReferenceDbContextFactory(File("ref/MineralReference.db"), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            new XRayDbContextWarmup(factory).Initialize();

            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                var service = new ElementSpectraService();
                var teneo = service.ReferencesForSystemConfig(context, new SystemConfiguration("Teneo", "XFlash 6 Series", 15));
                // The keys are sorted before the comparison because dictionary order is not
                // defined; 27 keys for Teneo / XFlash 6 Series at 15 kV.
                Assert.Equal(new[] { 6, 8, 11, 12, 13, 14, 15, 16, 19, 20, 22, 24, 25, 26, 27, 28, 29, 30, 33, 39, 40, 46, 47, 56, 78, 79, 82 }, teneo.Keys.OrderBy(z => z));
                // At 30 kV the same system has no references, so the result is empty instead of an
                // error.
                Assert.Empty(service.ReferencesForSystemConfig(context, new SystemConfiguration("Teneo", "XFlash 6 Series", 30)));
                // A read-only context never writes.
                Assert.Throws<InvalidOperationException>(() => ((XRayDbContext)context).SaveChanges());
            }
        }

        [Fact]
        public void DatabaseIsWrittenAndReadFromTwoProcessesAtOnce()
        {
            var file = File("shared.db");
            VerbsDatabase.MeasurementFactory(file, XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData).MigrateToLatest();
            // The locks this process holds are released so that the db-lock verb can open the same
            // file itself.
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();

            Assert.Equal(0, Run("db-lock", file, "300"));
        }

        [Fact]
        public void DefaultSecondaryListGroupsTheRangesByMineralGroup()
        {
            var file = File("secondary.db");
            var factory = VerbsDatabase.MeasurementFactory(file, XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            factory.MigrateToLatest();
            // A raw connection with one transaction commits the rows below together or not at all.
            using (var connection = factory.ConnectRaw(DbConnectMode.Write))
            using (var transaction = connection.BeginTransaction())
            {
                // The migrations made the list of the reference data's groups already: the verb makes it again.
                // Two ranges of one solid solution in the group 'Carbonate', one in 'Oxide'.
                Guid grouping = Guid.NewGuid(), level = Guid.NewGuid();
                Exec(connection, transaction, "INSERT INTO MineralGrouping (Id, Name) VALUES (@a, 'Dana classification')", grouping);
                Exec(connection, transaction, "INSERT INTO GroupingLevel (Id, Name, \"Order\", MineralGrouping_Id) VALUES (@a, 'Group', 1, @b)", level, grouping);
                // Each group name is paired with the ranges it gets: Carbonate with two ranges,
                // Oxide with one.
                foreach (var (group, ranges) in new[] { ("Carbonate", new[] { "Calcite", "Magnesite" }), ("Oxide", new[] { "Hematite" }) })
                {
                    Guid category = Guid.NewGuid(), solidSolution = Guid.NewGuid(), definition = Guid.NewGuid();
                    // Names are spliced into the SQL as literals, while every id goes through a
                    // parameter.
                    Exec(connection, transaction, "INSERT INTO Category (Id, Name, Level_Id) VALUES (@a, '" + group + "', @b)", category, level);
                    Exec(connection, transaction, "INSERT INTO SolidSolution (Id, Name, Category_Id) VALUES (@a, '" + group + " series', @b)", solidSolution, category);
                    Exec(connection, transaction, "INSERT INTO SolidSolutionCompositionalRangeDefinition (Id, SolidSolutionId) VALUES (@a, @b)", definition, solidSolution);
                    foreach (var range in ranges)
                    {
                        // A colour and an entire-range flag of 1 are written for every range.
                        Exec(connection, transaction, "INSERT INTO SolidSolutionCompositionalRange (Id, SolidSolutionCompositionalRangeDefinitionId, Name, Colour, EntireRangeFlag) VALUES (@a, @b, '" + range + "', '#FF0000FF', 1)", Guid.NewGuid(), definition);
                    }
                }
                transaction.Commit();
            }

            Assert.Equal(0, Run("db-secondary-list", file));

            // Besides the reference data's three groups (Quartz, Calcite, Hematite group), one range each.
            Assert.Equal(5, Scalar(file, "SELECT COUNT(*) FROM ReportingGroup g JOIN ReportingSecondaryList l ON l.Id = g.ReportingSecondaryListId WHERE l.DisplayName = 'standard'"));
            Assert.Equal(6, Scalar(file, "SELECT COUNT(*) FROM ReportingGroupEntry"));
            Assert.Equal(2, Scalar(file, "SELECT COUNT(*) FROM ReportingGroupEntry e JOIN ReportingGroup g ON g.Id = e.ReportingGroupId WHERE g.DisplayName = 'Carbonate'"));
        }

        [Fact]
        public void SecondaryListIsMadeFromAListFile()
        {
            var file = File("lists.db");
            var list = File("ore.csv");
            // A header row followed by list, group and mineral; an entry may instead name a class
            // or a group through the Class. and Group. prefixes.
            System.IO.File.WriteAllLines(list, new[] { "Secondary List Name,Group Name,Mineral", "Ore,Iron oxide,Hematite", "Ore,Gangue,Class.Silicates", "Ore,Gangue,Group.Calcite group" });
            Assert.Equal(0, Run("db-migrate", file));

            var output = BasicMineralTests.RunHost("db-secondary-list", file, list);

            // No classified recipe: every range of the reference data; the class and group codes take their minerals.
            Assert.Contains("Ore: 2 groups" + Environment.NewLine + "  Gangue: Calcite Quartz" + Environment.NewLine + "  Iron oxide: Hematite", output);
            Assert.Contains("standard: 3 groups", output);
        }

        private static void Exec(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params Guid[] ids)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                for (var i = 0; i < ids.Length; i++)
                {
                    command.Parameters.Add(new SQLiteParameter("@" + (char)('a' + i), DbType.Guid) { Value = ids[i] });
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes five minerals, each as four semicolon-separated fields; the first field is a
        /// class such as Silicates or Carbonates.
        /// </summary>
        private string WriteMinerals()
        {
            var minerals = File("minerals.csv");
            System.IO.File.WriteAllLines(minerals, new[]
            {
                "Silicates;Quartz;Quartz;Quartz", "Carbonates;Carbonate;Calcite;Calcite", "Carbonates;Carbonate;Dolomite;Dolomite",
                "Silicates;Clay;Illite;Illite", "Silicates;Feldspar;Albite;Albite"
            });
            return minerals;
        }

        [Fact]
        public void ParticlesAreInsertedAndClassifiedByTheDefaultRuleSets()
        {
            var particles = File("core.csv");
            // Each line is one particle, given as mineral=percent pairs that sum to 100.
            System.IO.File.WriteAllLines(particles, new[] { "Calcite=80;Quartz=20", "Dolomite=70;Calcite=10;Illite=20", "Illite=60;Quartz=30;Calcite=10" });
            // db-bulk writes config.db, and data.db under the name "data", both in the test
            // folder, which the contexts below then open.
            Assert.Equal(0, Run("db-bulk", File("config.db"), _dir, "data", WriteMinerals(), particles));

            using (var config = VerbsDatabase.ConfigurationContext(File("config.db")))
            using (var data = VerbsDatabase.DataContext(File("data.db")))
            {
                // Names are sorted because the order of GetAll is not asserted.
                Assert.Equal(new[] { "Carbonates", "Mudrock", "Shale" }, config.RuleSets.GetAll().Select(r => r.Name).OrderBy(n => n));
                var ruleSets = new SupportedRuleSets(config).GetAllRuleSets(data.Minerals.ToList());
                var sample = data.Classifications.Include("Particles.ImageLayers").Single();
                // Each distribution item pairs a lithology with its fraction; the fractions are
                // keyed by lithology name.
                var carbonates = sample.LithologyDistribution(ruleSets["Carbonates"]).ToDictionary(d => d.Item1.Name, d => d.Item2);
                // Weighted by each particle's mineral pixels (100 each).
                Assert.Equal(1 / 3.0, carbonates["Limestone"], 6);
                Assert.Equal(1 / 3.0, carbonates["Dolostone"], 6);
                Assert.Equal(1 / 3.0, carbonates["Siliciclastic"], 6);
            }
        }

        [Fact]
        public void InsertedMineralListIsLoadedAndCannotBeInsertedTwice()
        {
            var inserter = VerbsDatabase.DataInserter(File("config.db"), _dir, "data");
            var list = new MineralList
            {
                Id = Guid.NewGuid(),
                Minerals = new[] { new Welteren.BulkInsert.Mineral { Id = Guid.NewGuid(), Class = "Silicates", Group = "Quartz", MineralName = "Quartz", MineralVariety = "Quartz" } }
            };
            inserter.InsertMineralList(list);

            Assert.Equal("Quartz", inserter.LoadMineralList(list.Id).Minerals.Single().MineralName);
            // An unknown id gives null instead of an exception.
            Assert.Null(inserter.LoadMineralList(Guid.NewGuid()));
            // Inserting the same list a second time throws.
            Assert.Throws<InvalidOperationException>(() => inserter.InsertMineralList(list));
        }

        [Fact]
        public void CompositionThatDoesNotSumToOneIsRejected()
        {
            // Three minerals, m0 to m2, each become a single-mineral end member of the ternary
            // rule set.
            var minerals = Enumerable.Range(0, 3).Select(i => new Welteren.LithotypeModel.Mineral(Guid.NewGuid(), Guid.NewGuid(), "c", "g", "m" + i, "v")).ToArray();
            var endMembers = minerals.Select(m => new TernaryEndMember(m.MineralName, new[] { m })).ToArray();
            var ruleSet = new TernaryRuleSet(endMembers[0], endMembers[1], endMembers[2], new TernaryRule[0]);

            // The composition sums to 0.5 instead of 1, which Match rejects with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => ruleSet.Match(new System.Collections.Generic.Dictionary<Welteren.LithotypeModel.Mineral, double> { [minerals[0]] = 0.5 }, out _));
        }

        [Fact]
        public void ReaderOfAMissingDatabaseFailsInsteadOfWaitingForever()
        {
            var factory = VerbsDatabase.MeasurementFactory(File("none.db"), XRayDbContextFactory.OnDbNotFound.Throw);
            using (var manager = new Welteren.Database.ReadWriteContextManager(factory))
            {
                // Task.Run lets the test bound the wait, so a lookup that waits forever fails the
                // test after 20 seconds.
                var lookup = System.Threading.Tasks.Task.Run(() => manager.LookupParticle(Guid.Empty));
                Assert.True(((IAsyncResult)lookup).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)));
                Assert.True(lookup.IsFaulted);
                // Shutdown is called before the using block disposes the manager.
                manager.Shutdown();
            }
        }
    }
}
