using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Host
{
    /// <summary>
    /// The report calculation jobs (parts 006, 029 and 023/Reporting) on a measurement database.
    /// </summary>
    public static class VerbsReports
    {
        private sealed class NoLogicMigration : ILogicMigration
        {
            public void RunMigration(IXRayDbContext dbContext) { }
        }

        private static bool _sqliteConfigured;

        /// <summary>
        /// As the host application's bootstrapper does, once per process.
        /// </summary>
        private static void UseSQLite()
        {
            if (_sqliteConfigured)
                return;
            try { DbConfiguration.SetConfiguration(new XRayDbConfiguration()); }
            catch (InvalidOperationException) { }
            _sqliteConfigured = true;
        }

        internal static IXRayDbContextFactory MeasurementDb(string folder, bool create = false)
        {
            UseSQLite();
            var factories = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new NoLogicMigration());
            if (!create)
                return factories.CreateFactoryForMeasurementDb(folder);
            // A new measurement starts from the reference database compiled into the program, then migrates.
            var factory = new XRayDbContextFactory(Path.Combine(folder, factories.DefaultDatabaseFilename),
                XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData, new NoLogicMigration(),
                new ReaderWriterLockSlimTrace(new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion)),
                new MigratedDatabaseCacheManager());
            factory.MigrateToLatest();
            return factories.CreateFactoryForMeasurementDb(folder);
        }

        [Verb("reports-create", "FOLDER  create FOLDER/XRayData.db, migrated")]
        static int ReportsCreate(string[] args)
        {
            MeasurementDb(args[0], true);
            return 0;
        }
    }
}
