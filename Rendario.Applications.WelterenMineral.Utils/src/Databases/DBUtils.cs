/*
 * Opens SQLite-backed Entity Framework contexts after making sure the database file's schema has
 * been migrated. A public Connect overload goes through ConnectWithRetry, which reruns the private
 * Connect under the shared retry settings and treats only a SQLite "cannot open" error as
 * retryable. Each attempt checks the file, creates its folder and builds the connection string. It
 * then runs migration through the DatabaseMigrationManager before any connection of its own
 * exists, and finally hands a connection to the caller's context factory. The retry settings are
 * one static value shared by every call and can be replaced with SetRetryStrategySettings.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public static class DBUtils
    {
        /// <summary>
        /// Defaults used until SetRetryStrategySettings replaces them: seven retries with a
        /// one-second interval.
        /// </summary>
        private static RetryStrategySettings _retryStrategySettings = new RetryStrategySettings
        {
            RetryCount = 7,
            RetryInterval = new TimeSpan(0, 0, 0, 1)
        };

        public static string GetSQLiteConnectionString(string dbFilePath)
        {
            // A path with exactly two leading backslashes gets two more, so \\server\share\a.db
            // becomes \\\\server\share\a.db; a path already starting with four is left alone.
            if (dbFilePath.StartsWith("\\\\") && !dbFilePath.StartsWith("\\\\\\\\"))
            {
                dbFilePath = @"\\" + dbFilePath;
            }
            // The path is quoted, foreign keys are enforced, GUIDs are stored as binary and the
            // shared cache is used. DbConnectionExtensions parses this datasource="..." form back,
            // so the key and quoting must stay in step with it.
            return string.Format("datasource=\"{0}\";foreign keys=true;BinaryGuid=True;cache=shared", dbFilePath);
        }


        public static TDBContext Connect<TDBContext>(string dbFile, bool requireExistingDB, Func<DbConnection, bool, TDBContext> dbContextFactory, DatabaseMigrationManager migrationCache, IMigrationBehaviour migrator, Action<TimeSpan> retryConnectionEvent = null) where TDBContext : DbContext
        {
            SQLiteConnection _;
            return ConnectWithRetry(dbFile, requireExistingDB, false, out _, dbContextFactory, migrationCache, migrator, _retryStrategySettings, retryConnectionEvent);
        }

        /// <summary>
        /// Opens the connection before building the context and returns it through
        /// sqliteConnection, so the caller can use it alongside the context.
        /// </summary>
        public static TDBContext Connect<TDBContext>(string dbFile, bool requireExistingDB, out SQLiteConnection sqliteConnection, Func<DbConnection, bool, TDBContext> dbContextFactory, DatabaseMigrationManager migrationCache, IMigrationBehaviour migrator, Action<TimeSpan> retryConnectionEvent = null) where TDBContext : DbContext
        {
            return ConnectWithRetry(dbFile, requireExistingDB, true, out sqliteConnection, dbContextFactory, migrationCache, migrator, _retryStrategySettings, retryConnectionEvent);
        }

        private static TDBContext ConnectWithRetry<TDBContext>(string dbFile, bool requireExistingDB, bool holdConnectionOpen, out SQLiteConnection sqliteConnection, Func<DbConnection, bool, TDBContext> dbContextFactory, DatabaseMigrationManager migrationCache, IMigrationBehaviour migrator, RetryStrategySettings retrySettings, Action<TimeSpan> retryConnectionEvent = null) where TDBContext : DbContext
        {
            // Only a SQLiteException with result code CantOpen passes this test; other failures,
            // including the InvalidDatasetException for a missing file, do not.
            Func<Exception, bool> passesRetryTest =
                ex => ex is SQLiteException && ((SQLiteException)ex).ResultCode == SQLiteErrorCode.CantOpen;

            SQLiteConnection connection = null;
            var retryStrategy = new RetryStrategyExponential(retrySettings, 2, passesRetryTest, retryConnectionEvent);
            // The lambda writes into the captured local on each attempt, so the out value comes
            // from the attempt that produced the returned context.
            var context = retryStrategy.Run(() =>
                Connect(dbFile, requireExistingDB, holdConnectionOpen, out connection, dbContextFactory, migrationCache, migrator));
            sqliteConnection = connection;
            return context;
        }

        private static TDBContext Connect<TDBContext>(string dbFile, bool requireExistingDB, bool holdConnectionOpen, out SQLiteConnection sqliteConnection, Func<DbConnection, bool, TDBContext> dbContextFactory, DatabaseMigrationManager migrationCache, IMigrationBehaviour migrator) where TDBContext : DbContext
        {
            DbConnection dbConnection = null;
            TDBContext context = null;
            bool succeeded = false;
            try
            {
                // This is checked before any folder is created or migration runs, so a missing
                // file with requireExistingDB set leaves nothing new on disk.
                if (requireExistingDB && !File.Exists(dbFile))
                    throw new InvalidDatasetException("Attempt to connect to a database that does not exist",
                        new FileNotFoundException(dbFile));

                var folderPath = Path.GetDirectoryName(dbFile);
                if (!String.IsNullOrWhiteSpace(folderPath) && !Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                var dbConnectionString = GetSQLiteConnectionString(dbFile);

                // Migration uses its own connection made from the same string, before this
                // method's connection exists.
                migrationCache.RunDatabaseMigrationAtLeastOnce(dbFile, dbConnectionString, migrator);

                dbConnection = DbProviderFactories.GetFactory("System.Data.SQLite").CreateConnection();

                dbConnection.ConnectionString = dbConnectionString;

                sqliteConnection = (SQLiteConnection)dbConnection;

                if (holdConnectionOpen)
                {
                    dbConnection.Open();
                }

                // The flag is true exactly when the connection was not opened here, which is the
                // overload that keeps the connection from the caller.
                context = dbContextFactory(dbConnection, !holdConnectionOpen);
                succeeded = true;
            }
            finally
            {
                // On any exception, whatever was built so far is disposed before the exception
                // propagates, so a failed attempt does not leave a connection behind for the next
                // retry.
                if (!succeeded && dbConnection != null)
                {
                    dbConnection.Dispose();
                }
                if (!succeeded && context != null)
                {
                    context.Dispose();
                }
            }

            return context;
        }

        public static void SetRetryStrategySettings(RetryStrategySettings retryStrategySettings)
        {
            // Applies to every later Connect call in the process, because the field is static.
            _retryStrategySettings = retryStrategySettings;
        }
    }
}
