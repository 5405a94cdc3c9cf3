/*
 * Configures the XRayDbContextFactory base for the mineral reference database. Each constructor
 * supplies a path, a not-found action, the migration and migrated-database cache, and a new
 * reader-writer lock that supports recursion. The path is either fixed by the caller or resolved
 * through DataLocation.GetReferenceDbFilePath. File locking goes to the mineral reference slot of
 * the base's database-locking object.
 */
using System.Threading;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class MineralReferenceDbContextFactory : XRayDbContextFactory, IMineralReferenceDbContextFactory
    {
        /// <summary>
        /// Only this constructor lets the caller choose the not-found action, and the other two
        /// create and populate the database with default mineral reference data.
        /// </summary>
        public MineralReferenceDbContextFactory(string path, OnDbNotFound onDbNotFound,
            IMigratedDatabaseCache migratedDatabaseCache, ILogicMigration migration) : base(path, onDbNotFound, migration,
                new ReaderWriterLockSlimTrace(new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion)),
                migratedDatabaseCache)
        {
        }

        /// <summary>
        /// GetReferenceDbFilePath is passed as a delegate, so the path, and any copy from an
        /// earlier version's folder, is resolved when the base invokes it, not here.
        /// </summary>
        public MineralReferenceDbContextFactory(IMigratedDatabaseCache migratedDatabaseCache, ILogicMigration migration) : base(DataLocation.GetReferenceDbFilePath, OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData,
            migration,
            new ReaderWriterLockSlimTrace(new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion)), migratedDatabaseCache)
        {
        }

        public MineralReferenceDbContextFactory(string path, IMigratedDatabaseCache migratedDatabaseCache, ILogicMigration migration) : base(() => path, OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData,
            migration,
            new ReaderWriterLockSlimTrace(new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion)), migratedDatabaseCache)
        {
        }
        protected override void AcquireLock()
        {
            // A missing file takes no lock, and the same path as the current guard keeps that
            // guard.
            _databaseLocking.AddMineralReferenceDatabase(DatabaseFilePath);
        }
    }
}
