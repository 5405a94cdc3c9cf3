using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    /// <summary>
    /// Runner that hands each migration the shared SQLite transaction and, afterwards, runs the
    /// steps registered to happen outside any transaction.
    /// </summary>
    public class MreMigrationRunner : MigrationRunner
    {
        /// <summary>
        /// Keyed by connection string and shared by every runner; each constructor replaces it, so
        /// registrations made before a new runner is built are lost.
        /// </summary>
        private static ConcurrentDictionary<string, List<IMreMigration>> OutOfTransactionMigrations { get; set; }

        private SQLiteConnection _connection;
        public SQLiteTransaction Transaction;

        public MreMigrationRunner(Assembly assembly, SQLiteConnection connection, IRunnerContext runnerContext, IMigrationProcessor processor)
            : base(assembly, runnerContext, processor)
        {
            OutOfTransactionMigrations = new ConcurrentDictionary<string, List<IMreMigration>>();
            _connection = connection;
        }

        public static void AddOutOfTransactionMigration(string connection, IMreMigration migration)
        {
            // The first registration for a connection creates the list; later ones append to that
            // same list, which is not locked.
            OutOfTransactionMigrations.AddOrUpdate(connection,
                new List<IMreMigration> {migration},
                (key, migrations) =>
                {
                    migrations.Add(migration);
                    return migrations;
                });
        }

        public override void ApplyMigrationUp(IMigrationInfo migrationInfo, bool useTransaction)
        {
            // Only migrations implementing IMreMigration receive the transaction; others run
            // unchanged.
            if (migrationInfo.Migration is IMreMigration mreMigration)
            {
                // Set before the base call so the migration can use the transaction while its Up
                // runs.
                mreMigration.Transaction = Transaction;
            }
            base.ApplyMigrationUp(migrationInfo, useTransaction);
        }

        public void MigrateOutOfTransaction()
        {
            // The lookup uses this runner's connection string, so it must match exactly the string
            // used at registration.
            if (OutOfTransactionMigrations.TryGetValue(_connection.ConnectionString, out List<IMreMigration> migrations))
            {
                foreach (var migration in migrations)
                {
                    migration.OutOfTransactionMigration(_connection);
                }
            }
        }
    }
}
