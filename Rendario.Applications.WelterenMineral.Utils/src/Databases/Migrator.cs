/*
 * Migration behaviours built on FluentMigrator, invoked through Prepare by
 * DatabaseMigrationManager. MigrationBehaviourBase builds a runner for a connection from the
 * assembly and namespace of an initial migration type and compares the newest applied version with
 * the newest known one. MigrationChecker only verifies, throwing when the database is behind.
 * Migrator brings the database up to date in a transaction under a per-file lock, lets event
 * subscribers cancel, and maps disk-full errors to OutOfDiskSpaceException. Both throw
 * InvalidDatasetException when the database holds a version this code does not know.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Announcers;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Processors;
using FluentMigrator.Runner.Processors.SQLite;
using NLog;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public abstract class MigrationBehaviourBase : IMigrationBehaviour
    {
        /// <summary>
        /// Its assembly supplies the migrations, and its namespace limits which of them are loaded.
        /// </summary>
        protected readonly Type _initialMigration;

        public abstract void Prepare(SQLiteConnection connection);

        public void Prepare(string connectionString)
        {
            // The connection lives only for this call.
            using (var connection = new SQLiteConnection(connectionString))
            {
                Prepare(connection);
            }
        }

        private static readonly Logger _logger = LogManager.GetLogger(typeof(Migrator).FullName);
        /// <summary>
        /// Static, so every behaviour in the process shares one lock object per key string.
        /// </summary>
        protected static readonly ConcurrentDictionary<string, Object> _locks = new ConcurrentDictionary<string, object>();

        protected MigrationBehaviourBase(Type initialMigration)
        {
            _initialMigration = initialMigration;
        }

        protected bool RequiresMigration(SQLiteConnection connection, out long latestRun, out long latestExisting)
        {
            return RequiresMigration(CreateMigrationRunner(connection), out latestRun, out latestExisting);
        }
        protected static bool RequiresMigration(MigrationRunner runner)
        {
            long latestRun;
            long latestExisting;
            return RequiresMigration(runner, out latestRun, out latestExisting);
        }

        protected static bool RequiresMigration(MigrationRunner runner, out long latestRun, out long latestExisting)
        {
            var migrations = runner.MigrationLoader.LoadMigrations();
            latestRun = runner.VersionLoader.VersionInfo.Latest();
            latestExisting = migrations.Last().Key;
            // A database with no applied migrations skips this test. Otherwise, with known
            // versions up to 40, a newest applied version of 40 returns false, 35 returns true,
            // and 42 throws because this code does not know it.
            if (runner.VersionLoader.VersionInfo.AppliedMigrations().Any() && !migrations.ContainsKey(latestRun))
            {
                throw new InvalidDatasetException(
                    "This dataset has been upgraded with a newer version of the software. Please upgrade to be able to view this dataset.",
                    new InvalidDataException($"Latest existing Migration: {latestExisting}, Latest run migration: {latestRun}"));
            }
            return latestRun != latestExisting;
        }

        protected MreMigrationRunner CreateMigrationRunner(SQLiteConnection connection)
        { 
            // Runner output goes to the debug log.
            var announcer = new TextWriterAnnouncer(s => _logger.Debug(s));
            var runnerContext = new RunnerContext(announcer)
            {
                Namespace = _initialMigration.Namespace
            };

            // PreviewOnly false makes the runner execute statements rather than only announce
            // them; 60 is handed to the processor as its timeout.
            var options = new Migrator.MigrationOptions
            {
                PreviewOnly = false,
                Timeout = 60
            };

            var factory = new SQLiteDbFactory();
            var generator = new MreSQLiteGenerator { CompatibilityMode = CompatibilityMode.STRICT };
            var processor = new MreSQLiteProcessor(connection, generator, announcer, options, factory);
            return new MreMigrationRunner(_initialMigration.Assembly, connection, runnerContext, processor);
        }
        
        protected static Object GetLockObjectForType(string databaseConnectionString)
        {
            // Keys are compared exactly, so callers must normalise them; Migrator lowercases the
            // file path.
            return _locks.GetOrAdd(databaseConnectionString, connectionString => new Object());
        }
    }

    public class MigrationChecker : MigrationBehaviourBase
    {
        public MigrationChecker(Type initialMigration) : base(initialMigration)
        {
        }

        public override void Prepare(SQLiteConnection connection)
        {
            // Any gap between applied and known versions is an error here; an applied version
            // newer than any known one has already thrown inside RequiresMigration.
            if (RequiresMigration(connection, out long latestRun, out long latestExisting))
            {
                var database = DbConnectionExtensions.GetMineralDatabaseFromDbConnectionString(connection.ConnectionString);
                throw new InvalidDatasetException($"This dataset ({database}) has not been upgraded to the latest version of the software. Migration info - latest run {latestRun} vs latest existing {latestExisting}",
                                                    new MissingFieldException("RequiresMigration"));
            }
        }

        public void ThrowIfUnknownMigrationsPresent(SQLiteConnection connection)
        {
            // Used only for the exception RequiresMigration throws on an unknown applied version;
            // its answer about whether migration is needed is ignored.
            RequiresMigration(connection, out long latestRun, out long latestExisting);
        }
    }

    public class InvalidDatasetException : InvalidOperationException
    {
        public InvalidDatasetException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class Migrator : MigrationBehaviourBase
    {
        private readonly Action _migrationStarted;
        private readonly Action _migrationFinished;

        public Migrator(Type initialMigration, Action migrationStarted = null, Action migrationFinished = null) : base(initialMigration)
        {
            _migrationStarted = migrationStarted;
            _migrationFinished = migrationFinished;
        }

        public event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;

        public override void Prepare(SQLiteConnection connection)
        {
            MigrateToLatest(connection);
        }

        public void MigrateToLatest(string connectionString)
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                MigrateToLatest(connection);
            }
        }

        public void MigrateToLatest(SQLiteConnection connection)
        {
            try
            {
                // The lowercased file path is the key, so connections to one file under
                // differently cased paths still take turns. Because the need for migration is
                // checked again inside the lock, a second caller finds nothing to do after the
                // first finishes.
                lock (GetLockObjectForType(connection.GetMineralDatabaseFilenameFromDbConnection().ToLower()))
                {
                    var runner = CreateMigrationRunner(connection);
                    if (!RequiresMigration(runner))
                    {
                        return;
                    }

                    var migrationAboutToHappenEvent = new MigrationEventArgs();
                    MigrationIsAboutToHappen?.Invoke(this, migrationAboutToHappenEvent);
                    // A handler that sets CancelMigration stops before anything changes and before
                    // the started callback runs.
                    if (migrationAboutToHappenEvent.CancelMigration)
                    {
                        throw new OperationCanceledException();
                    }

                    using (CultureBlock.UseInvariantCulture())
                    {
                        try
                        {
                            // Started is called inside the try, so the finished callback follows
                            // it even when a migration step throws.
                            _migrationStarted?.Invoke();
                            // The transactional migrations are committed together;
                            // MigrateOutOfTransaction then runs the steps that cannot run inside a
                            // transaction.
                            // The migrations rename tables that views use; SQLite 3.26 and later
                            // re-check those views on a rename unless the legacy behaviour the
                            // migrations were written for is asked for.
                            using (var pragma = connection.CreateCommand())
                            {
                                pragma.CommandText = "PRAGMA legacy_alter_table=ON";
                                pragma.ExecuteNonQuery();
                            }
                            using (var transaction = connection.BeginTransaction())
                            {
                                runner.Transaction = transaction;
                                runner.MigrateUp();
                                transaction.Commit();
                            }
                            runner.MigrateOutOfTransaction();
                        }
                        finally
                        {
                            _migrationFinished?.Invoke();
                        }
                    }
                }
            }
            catch (SQLiteException ex) when (ex.IsSqliteExceptionOutOfDiskSpace())
            {
                // Only disk-full SQLite errors are translated; other exceptions from the lock, the
                // runner or the callbacks pass through unchanged.
                throw new OutOfDiskSpaceException("Disk is full", ex);
            }
        }

        public class MigrationOptions : IMigrationProcessorOptions
        {
            public bool PreviewOnly { get; set; }
            public int? Timeout { get; set; }
            public string ProviderSwitches { get; set; }
        }
    }

    public class MigrationEventArgs : EventArgs
    {
        /// <summary>
        /// Set by a MigrationIsAboutToHappen handler to stop the migration; MigrateToLatest then
        /// throws OperationCanceledException.
        /// </summary>
        public bool CancelMigration { get; set; }
    }
}
