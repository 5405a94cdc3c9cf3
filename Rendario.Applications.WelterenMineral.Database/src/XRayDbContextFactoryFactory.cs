/*
 * Builds XRayDbContextFactory instances that each point at XRayData.db inside a given data
 * directory. All of them share this object's logic migration and migrated-database cache. The
 * reader/writer lock for each factory is requested from a LockSynchroniser by the directory
 * string.
 */
using System.IO;
using System.Threading;
using Rendario.Applications.WelterenMineral.Database.Migrations;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class XRayDbContextFactoryFactory :IXRayDbContextFactoryFactory
    {
        private readonly ILogicMigration _logicMigration;
        /// <summary>
        /// Created with recursion support; hands out the reader/writer locks passed to every
        /// factory built here.
        /// </summary>
        private readonly LockSynchroniser _locks = new LockSynchroniser(LockRecursionPolicy.SupportsRecursion);
        private readonly IMigratedDatabaseCache _migratedDatabaseCacheManager;
        private const string DatabaseFileName = "XRayData.db";

        public XRayDbContextFactoryFactory(
            IMigratedDatabaseCache migratedDatabaseCacheManager,
            ILogicMigration logicMigration)
        {
            _migratedDatabaseCacheManager = migratedDatabaseCacheManager;
            _logicMigration = logicMigration;
        }

        public string DefaultDatabaseFilename => DatabaseFileName;

        /// <summary>
        /// Uses the Throw mode for a measurement database that must already exist.
        /// </summary>
        public IXRayDbContextFactory CreateFactoryForMeasurementDb(string dataDirectory, RetryStrategySettings retryStrategySettings = null)
        {
            var rwlock = _locks.GetOrCreateLock(dataDirectory);
            return new XRayDbContextFactory(
                Path.Combine(dataDirectory, DatabaseFileName), XRayDbContextFactory.OnDbNotFound.Throw,
                _logicMigration, rwlock, _migratedDatabaseCacheManager,retryStrategySettings);
        }  

        /// <summary>
        /// Same as above but in CreateEmpty mode.
        /// </summary>
        public IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string dataDirectory, RetryStrategySettings retryStrategySettings = null)
        {
            var rwlock = _locks.GetOrCreateLock(dataDirectory);
            return new XRayDbContextFactory(
                Path.Combine(dataDirectory, DatabaseFileName), XRayDbContextFactory.OnDbNotFound.CreateEmpty,
                _logicMigration, rwlock, _migratedDatabaseCacheManager, retryStrategySettings);
        }

        /// <summary>
        /// Measurement-database factory with the default retry settings.
        /// </summary>
        public IXRayDbContextFactory Create(string dataDirectory)
        {
            return CreateFactoryForMeasurementDb(dataDirectory);
        }
    }
}
