using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Host
{
    /// <summary>
    /// The database jobs (parts 001, 002, 032, 004 and 022's Databases): create, migrate and use the
    /// SQLite databases, as the host application wires them.
    /// </summary>
    public static class VerbsDatabase
    {
        /// <summary>
        /// The logic migration the host registers runs in 023 (MineralLiveTimeLogicMigration); these
        /// jobs run the schema migrations only.
        /// </summary>
        private sealed class NoLogicMigration : ILogicMigration
        {
            public void RunMigration(IXRayDbContext dbContext) { }
        }

        private static bool _sqliteConfigured;

        /// <summary>
        /// As the host application's bootstrapper does, once per process.
        /// </summary>
        internal static void UseSQLite()
        {
            if (!_sqliteConfigured)
            {
                DbConfiguration.SetConfiguration(new XRayDbConfiguration());
                _sqliteConfigured = true;
            }
        }

        private static long LatestVersion(IXRayDbContextFactory factory)
        {
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                return context.Database.SqlQuery<long>("SELECT MAX(Version) FROM VersionInfo").Single();
            }
        }

        [Verb("db-migrate", "FILE  create FILE from the reference database (when missing) and migrate it to the latest version")]
        static int DbMigrate(string[] args)
        {
            UseSQLite();
            var factory = new XRayDbContextFactory(Path.GetFullPath(args[0]), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData,
                new NoLogicMigration(), new ReaderWriterLockSlimTrace(new System.Threading.ReaderWriterLockSlim()), new MigratedDatabaseCacheManager());
            factory.OnStartDataMigration += () => Console.WriteLine("migrating " + factory.DatabaseFilePath);
            factory.MigrateToLatest();
            Console.WriteLine($"version {LatestVersion(factory)}");
            return 0;
        }
    }
}
