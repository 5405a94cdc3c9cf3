/*
 * Runs a migration behaviour's Prepare against a database unless an IMigratedDatabaseCache says it
 * has already run, and records the run in that cache afterwards.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public class DatabaseMigrationManager
    {
        private readonly IMigratedDatabaseCache _migrationDatabaseCacheManager;

        public static DatabaseMigrationManager CreateForTests()
        {
            // The null cache records nothing, so every call made through this manager runs
            // Prepare.
            return new DatabaseMigrationManager(new NullMigratedDatabaseCache());
        }

        public DatabaseMigrationManager(IMigratedDatabaseCache migrationDatabaseCacheManager)
        {
            _migrationDatabaseCacheManager = migrationDatabaseCacheManager;
        }

        public void RunDatabaseMigrationAtLeastOnce(string dbFile, string dbConnectionString, IMigrationBehaviour migrator)
        {
            // Empty arguments skip migration without error.
            if (String.IsNullOrEmpty(dbFile) || String.IsNullOrEmpty(dbConnectionString))
                return;

            //If someone deletes the file we will never rebuild the database so it's required that the cache manager know about it
            if (!File.Exists(dbFile))
            {
                _migrationDatabaseCacheManager.ResetMigrationRun(dbConnectionString);
            }

            if (!_migrationDatabaseCacheManager.MigrationAlreadyRun(dbConnectionString, migrator))
            {
                try
                {
                    migrator.Prepare(dbConnectionString);
                }
                catch (SQLiteException ex)
                {
                    // A file that exists but is not SQLite surfaces as InvalidDatasetException.
                    // Other SQLite errors propagate unchanged, and nothing is recorded.
                    if (ex.ResultCode == SQLiteErrorCode.NotADb)
                    {
                        throw new InvalidDatasetException("Attempt to open a file that is not a database file.", ex);
                    }
                    throw;
                }
                // Reached only when Prepare returned normally, so a failed or cancelled migration
                // is tried again on the next call.
                _migrationDatabaseCacheManager.AfterMigrationRun(dbConnectionString, migrator);
            }
        }
    }
}
