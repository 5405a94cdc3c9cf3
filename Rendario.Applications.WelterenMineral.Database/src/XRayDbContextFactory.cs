/*
 * Opens contexts and raw connections on an SQLite XRay database file and manages a process-wide
 * lock registration around each connect. Every connect path first registers the file with one
 * static IDatabaseLocking, retried with an exponential strategy on IOException. It then calls
 * DBUtils.Connect with a context-building callback and a migration behaviour. MigrateToLatest runs
 * a Migrator followed by the logic migration and then releases the registrations. Connect uses a
 * MigrationChecker, and ConnectRaw uses a NullMigratorChecker. The class also copies the embedded
 * reference database to disk and clears result tables while keeping version and recipe tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database.Migrations;
using Rendario.Applications.WelterenMineral.Database.SharedCommands;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class XRayDbContextFactory :  IXRayDbContextFactory
    {
        /// <summary>
        /// Raised through the Migrator callbacks passed in MigrateToLatest.
        /// </summary>
        public event DataMigrationChange OnStartDataMigration;
        public event DataMigrationChange OnEndDataMigration;
        /// <summary>
        /// Receives the TimeSpan reported by the retry strategy and by DBUtils.Connect.
        /// </summary>
        public event ConnectionRetryEvent OnConnectionRetry;
        public event ConnectionSucceededEvent OnConnectionSucceeded;
        
        /// <summary>
        /// Only CreateAndPopulateWithDefaultMineralReferenceData copies the embedded database here;
        /// the mode also decides, in MigrateToLatest alone, whether DBUtils.Connect gets true
        /// (Throw) or false.
        /// </summary>
        public enum OnDbNotFound
        {
            Throw,
            CreateEmpty,
            CreateAndPopulateWithDefaultMineralReferenceData
        }
        /// <summary>
        /// Lazy, so the lookup runs on the first use of DatabaseFilePath and not in the
        /// constructor, and runs once per instance.
        /// </summary>
        private readonly Lazy<string> _databaseFilePath;
        private readonly OnDbNotFound _onDbNotFound;
        private readonly ILogicMigration _logicMigration;
        private readonly RetryStrategySettings _retryStrategySettings;
        private readonly ReaderWriterLockSlimTrace _readerWriterLock;
        private readonly IMigratedDatabaseCache _migratedDatabaseCache;
        private readonly DatabaseMigrationManager _databaseMigrationManager;
        /// <summary>
        /// Shared by all instances; volatile so the unlocked null check in CreateDatabaseLocking
        /// sees a fully published instance.
        /// </summary>
        protected internal static volatile IDatabaseLocking _databaseLocking;
        /// <summary>
        /// Guards creation of _databaseLocking and every registration or release made through it.
        /// </summary>
        protected static readonly object _databaseLockingLock = new object();
        /// <summary>
        /// Used when a constructor gets null: 5 retries with a 70 ms interval, fed to the
        /// exponential strategy with factor 2.
        /// </summary>
        private static readonly RetryStrategySettings DefaultRetryStrategySettings
            = new RetryStrategySettings {RetryCount = 5, RetryInterval = new TimeSpan(0, 0, 0, 0, 70)};

        private void RaiseOnStartDataMigration()
        {
            // Copying the delegate first keeps a handler removed on another thread from nulling it
            // between the check and the call.
            var handlerCopy = OnStartDataMigration;
            handlerCopy?.Invoke();
        }
        private void RaiseOnEndDataMigration()
        {
            var handlerCopy = OnEndDataMigration;
            handlerCopy?.Invoke();
        }    
        private void RaiseConnectionRetryEvent(TimeSpan ts)
        {
            var handlerCopy = OnConnectionRetry;
            handlerCopy?.Invoke(ts);
        }
        private void RaiseConnectionSucceededEvent()
        {
            var handlerCopy = OnConnectionSucceeded;
            handlerCopy?.Invoke();
        }


        /// <summary>
        /// Creates the shared locking object before any instance state, so AcquireLockStatic never
        /// sees it null once a factory exists.
        /// </summary>
        protected XRayDbContextFactory(
            Func<string> databaseFileNameLookup,
            OnDbNotFound onDbNotFound,
            ILogicMigration migration,
            ReaderWriterLockSlimTrace readerWriterLock,
            IMigratedDatabaseCache migratedDatabaseCache,
            RetryStrategySettings retryStrategySettings = null)
        {
            CreateDatabaseLocking();

            _databaseFilePath = new Lazy<string>(databaseFileNameLookup);
            _onDbNotFound = onDbNotFound;
            _logicMigration = migration;
            _retryStrategySettings = retryStrategySettings ?? DefaultRetryStrategySettings;
            _readerWriterLock = readerWriterLock;
            _migratedDatabaseCache = migratedDatabaseCache;
            // The migration manager shares the same cache object that was passed in.
            _databaseMigrationManager = new DatabaseMigrationManager(_migratedDatabaseCache);
        }
        public XRayDbContextFactory(
            string databaseFileName,
            OnDbNotFound onDbNotFound,
            ILogicMigration migration,
            ReaderWriterLockSlimTrace readerWriterLockSlim,
            IMigratedDatabaseCache migratedDatabaseCache,
            RetryStrategySettings retryStrategySettings = null)
            : this(() => databaseFileName, onDbNotFound, migration, readerWriterLockSlim, migratedDatabaseCache, retryStrategySettings)
        {
        }

        /// <summary>
        /// Double-checked creation: the fast path skips the lock once the object exists, and the
        /// check inside the lock makes sure only one instance is ever assigned.
        /// </summary>
        internal static void CreateDatabaseLocking()
        {
            if (_databaseLocking != null)
            {
                return;
            }
            lock (_databaseLockingLock)
            {
                if (_databaseLocking == null)
                {
                    _databaseLocking = new DatabaseLocking();
                }
            }
        }

        /// <summary>
        /// Only IOException is retried, each retry raising OnConnectionRetry; OnConnectionSucceeded
        /// fires once the registration call has returned.
        /// </summary>
        private void AcquireDatabaseLockOnConnect()
        {
            new RetryStrategyExponential(_retryStrategySettings, 2, ex => ex is System.IO.IOException, RaiseConnectionRetryEvent)
                .Run(() =>
                {
                    // Taking the shared lock keeps this registration from interleaving with
                    // ReleaseXrayDatabaseLocks on another thread.
                    lock (_databaseLockingLock)
                        AcquireLock();

                    RaiseConnectionSucceededEvent();

                    return true;
                });
        }

        /// <summary>
        /// Override point; the default registers this factory's file path.
        /// </summary>
        protected virtual void AcquireLock()
        {
            AcquireLockStatic(DatabaseFilePath);
        }

        protected static void AcquireLockStatic(string path)
        {
            _databaseLocking.AddXrayDatabase(path);
        }

        /// <summary>
        /// Reading either property resolves the lazy path lookup.
        /// </summary>
        public bool DatabaseFileExists => File.Exists(DatabaseFilePath);
        public string DatabaseFilePath => _databaseFilePath.Value;

        /// <summary>
        /// The order matters: register the lock, create the reference file if the mode asks for it,
        /// connect through the Migrator, run the logic migration, close, detach the handler, then
        /// release the lock registrations.
        /// </summary>
        public void MigrateToLatest()
        {
            AcquireDatabaseLockOnConnect();

            // Must come before DBUtils.Connect so the copied file is already there when the
            // connection opens.
            EnsureInitialReferenceDataExistsIfRequested();
            var createConnectionFunc = new Func<DbConnection, bool, XRayDbContext>(
                (conn, ownsConnection) =>
                    XRayDbContext.Factory(conn, ownsConnection, DbConnectMode.Write, _readerWriterLock));
            var migator = new Migrator(typeof(InitialMREMigration), RaiseOnStartDataMigration, RaiseOnEndDataMigration);
            migator.MigrationIsAboutToHappen += Migrator_MigrationIsAboutToHappen;
            // The second argument is true only in Throw mode.
            using (var context = DBUtils.Connect(DatabaseFilePath, _onDbNotFound == OnDbNotFound.Throw,
                createConnectionFunc, _databaseMigrationManager, migator, RaiseConnectionRetryEvent))
            {
                _logicMigration.RunMigration(context);
                // Closes both the context's DbConnection and its Database connection before the
                // context is disposed.
                context.DbConnection.Close();
                context.Database.Connection.Close();
            }

            // Detaching keeps the migrator from holding a reference to this factory's handler.
            migator.MigrationIsAboutToHappen -= Migrator_MigrationIsAboutToHappen;

            // The released path returned here is not used.
            ReleaseXrayDatabaseLocks();
        }

        /// <summary>
        /// Re-raises the migrator's event with this factory as the sender.
        /// </summary>
        private void Migrator_MigrationIsAboutToHappen(object sender, MigrationEventArgs e)
        {
            MigrationIsAboutToHappen?.Invoke(this, e);
        }

        public event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;

        /// <summary>
        /// Passes true to DBUtils.Connect and checks migrations through a MigrationChecker instead
        /// of running them; the caller disposes the returned context.
        /// </summary>
        public IXRayDbContext Connect(DbConnectMode connectMode)
        {
            AcquireDatabaseLockOnConnect();

            var createConnectionFunc = new Func<DbConnection, bool, XRayDbContext>(
                (conn, ownsConnection) =>
                    XRayDbContext.Factory(conn, ownsConnection, connectMode, _readerWriterLock));
            var migrationBehaviourDefault = new MigrationChecker(typeof(InitialMREMigration));
            return DBUtils.Connect(DatabaseFilePath,
                true,
                createConnectionFunc,
                _databaseMigrationManager,
                migrationBehaviourDefault, RaiseConnectionRetryEvent);
        }

        /// <summary>
        /// Same as Connect, and also hands back the underlying SQLiteConnection through the out
        /// parameter.
        /// </summary>
        public IXRayDbContext Connect(DbConnectMode connectMode, out SQLiteConnection sqliteConnection)
        {
            AcquireDatabaseLockOnConnect();

            var createConnectionFunc = new Func<DbConnection, bool, XRayDbContext>(
                (conn, ownsConnection) =>
                    XRayDbContext.Factory(conn, ownsConnection, connectMode, _readerWriterLock));
            var migrationBehaviourDefault = new MigrationChecker(typeof(InitialMREMigration));
            return DBUtils.Connect(DatabaseFilePath,
                true,
                out sqliteConnection,
                createConnectionFunc,
                _databaseMigrationManager,
                migrationBehaviourDefault, RaiseConnectionRetryEvent);
        }

        /// <summary>
        /// Passes false and a NullMigratorChecker. The context is disposed when the method returns,
        /// and only the SQLiteConnection from the out parameter is handed back.
        /// </summary>
        public SQLiteConnection ConnectRaw(DbConnectMode connectMode)
        {
            AcquireDatabaseLockOnConnect();

            var createConnectionFunc = new Func<DbConnection, bool, XRayDbContext>(
                (conn, ownsConnection) =>
                    XRayDbContext.Factory(conn, ownsConnection, connectMode, _readerWriterLock));
            var noMigratorBehaviour = new NullMigratorChecker();
            using (var context = DBUtils.Connect(DatabaseFilePath,
                false,
                out var sqliteConnection,
                createConnectionFunc,
                _databaseMigrationManager,
                noMigratorBehaviour, RaiseConnectionRetryEvent))
            {
                return sqliteConnection;
            }
        }

        /// <summary>
        /// This creates an empty XRayData database file containing the reference minerals compiled into this assembly as an embedded resource.
        /// </summary>
        /// <param name="outputFilePath">the output file path name </param>
        public static void CreateInitialReferenceDatabase(string outputFilePath)
        {
            // Existing registrations are released before the file is written. On failure the
            // released path is registered again and the exception rethrown; on success it stays
            // released.
            var path = ReleaseXrayDatabaseLocks();
            try
            {
                const string resourceName = "Rendario.Applications.WelterenMineral.Database.Resources.MineralReferenceStandard.db";
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Fails the assertion if the embedded resource is not found in the assembly.
                    Trace.Assert(s != null);
                    // ReSharper disable once AssignNullToNotNullAttribute
                    using (var outfile = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // FileMode.Create truncates an existing file, so any previous contents are
                        // replaced by the resource.
                        s.CopyTo(outfile);
                    }
                }
            }
            catch
            {
                if (path != null)
                    AcquireLockStatic(path);
                throw;
            }
        }


        /// <summary>
        /// Returns null when no locking object has been created yet, otherwise whatever
        /// RemoveExistingXrayDatabaseLocks returns.
        /// </summary>
        public static string ReleaseXrayDatabaseLocks()
        {
            lock (_databaseLockingLock)
            {
                return _databaseLocking?.RemoveExistingXrayDatabaseLocks();
            }
        }

        /// <summary>
        /// Acts only in the populate mode and only when the file is missing; an existing file is
        /// never overwritten here.
        /// </summary>
        private void EnsureInitialReferenceDataExistsIfRequested()
        {
            if (_onDbNotFound != OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData)
                return;

            // ReSharper disable once InvertIf
            if (!File.Exists(DatabaseFilePath))
            {
                var dir = Path.GetDirectoryName(DatabaseFilePath);
                // A bare file name yields an empty directory, meaning the current directory, so
                // nothing is created for it.
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                CreateInitialReferenceDatabase(DatabaseFilePath);
            }
        }

        /// <summary>
        /// Tables whose rows are never deleted by the clear operation, together with RecipeTables.
        /// </summary>
        private static readonly string[] MiscTablesToRetain = {"VersionInfo"};

        // ReSharper disable once UnusedMember.Global   part of the public api
        public static readonly string[] RecipeTables =
        {
            "Category", "ColorPaletteCategoryAssociation", "ElementColours", "ElementPalette",
            "ElementReferenceSpectra", "ElementalVariation", "GroupingLevel", "Mineral", "MineralCategories",
            "MineralComponent", "MineralGrouping", "MineralProperty", "MineralReferenceSpectra", "Palette",
            "PropertyDescriptor", "Recipe", "RuleSet", "SolidSolution", "SolidSolutionCompositionalRange",
            "SolidSolutionCompositionalRangeDefinition", "SolidSolutionMinerals", "SpectrumProperty"
        };

        /// <summary>
        /// Deletes the companion Xray file first. Then, in one transaction, it empties every table
        /// except VersionInfo and the recipe tables, rebuilds every index and commits. Compaction
        /// runs only after the commit. A connection that was closed on entry is opened for the work
        /// and closed again.
        /// </summary>
        public void ClearAllResultsAndRunInitialMigration()
        {
            
                using (var dbContext = Connect(DbConnectMode.Write))
                {
                    var connection = dbContext.DbConnection;

                    DeleteIsdxXrayFile(connection);

                    // Remembered so the finally block restores the closed state only if this
                    // method opened the connection.
                    var connectionWasClosed = connection.State == ConnectionState.Closed;
                    try
                    {
                    if (connectionWasClosed)
                        connection.Open();
                    
                        using (var command = connection.CreateCommand())
                        {
                            using (var transaction = connection.BeginTransaction())
                            {
                                // Table and index names are read from sqlite_master on the same
                                // command.
                                var tableList = FindAllTables(command);
                                DeleteTableContentsExceptVersionAndRecipeTables(command, transaction, tableList);

                                var indexList = FindAllIndices(command);
                                RebuildIndices(command, transaction, indexList);

                                transaction.Commit();
                            }

                            // Runs after the commit, outside the transaction.
                            command.CommandText = RawSql.CompactDatabase;
                            command.ExecuteNonQuery();
                    
                            dbContext.SaveChanges();
                        }
                    }
                    finally
                    {
                        if (connectionWasClosed)
                            connection.Close();
                    }
                }
        }

        private static void DeleteIsdxXrayFile(IDbConnection connection)
        {
            var filepath = connection.GetXrayFilenameForDbConnection();
            if (File.Exists(filepath))
                File.Delete(filepath);
        }

        /// <summary>
        /// Repeats passes over the entities still left, swallowing each failure, until all succeed
        /// or Count+1 passes are done. For example, with tables A and B where B references A and A
        /// is tried first, pass 1 fails on A and deletes B, then pass 2 deletes A. Returns true
        /// only when nothing is left.
        /// </summary>
        public static bool RecursiveProcessDatabaseEntity(IDbCommand command, IDbTransaction transaction, ICollection<string> entitiesToProcess, Func<string, string> sqlCommandPerEntity)
        {
            // With n entities this allows up to n+1 passes, enough for a dependency chain n deep.
            for (var j = entitiesToProcess.Count; j >= 0; --j)
            {
                var processedEntities = new HashSet<string>();
                foreach (string entity in entitiesToProcess)
                {
                    try
                    {

                        command.CommandText = sqlCommandPerEntity(entity);
                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                        processedEntities.Add(entity);
                    }
                    catch (Exception)
                    {
                        // due to forrein key constraints we cannot delete in an arbitrary order...
                    }

                }

                // Only the entities that failed are kept for the next pass.
                entitiesToProcess = new HashSet<string>(entitiesToProcess.Except(processedEntities));
                if (!entitiesToProcess.Any())
                    break;
            }
            return !entitiesToProcess.Any();
        }

        private static bool DeleteTableContentsExceptVersionAndRecipeTables(IDbCommand command, IDbTransaction transaction, ICollection<string> tablesToDelete)
        {
            // Removes the retained and recipe table names before the deleting passes start.
            tablesToDelete = tablesToDelete.Except(MiscTablesToRetain.Concat(RecipeTables)).ToArray();
            return RecursiveProcessDatabaseEntity(command, transaction, tablesToDelete, tableName => RawSql.DeleteTableContents(tableName));
        }

        private static bool RebuildIndices(IDbCommand command, IDbTransaction transaction, ICollection<string> indexesToRebuild)
        {
            return RecursiveProcessDatabaseEntity(command, transaction, indexesToRebuild, index => RawSql.RebuildIndex(index));
        }
        
        /// <summary>
        /// Collects the distinct names from the first column of the query; duplicates collapse in
        /// the set.
        /// </summary>
        private static ICollection<string> FindAllEntities(IDbCommand command, string sqlQueryCommand)
        {
            var ret = new HashSet<string>();
            command.CommandText = sqlQueryCommand;

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var tableName = reader.GetString(0);
                    ret.Add(tableName);
                }
            }

            return ret;
        }

        private static ICollection<string> FindAllTables(IDbCommand command)
        {
            return FindAllEntities(command, "select name from sqlite_master where type='table'");
        }

        private static ICollection<string> FindAllIndices(IDbCommand command)
        {
            return FindAllEntities(command, "SELECT name FROM sqlite_master where type='index'");
        }


    }
}
