/*
 * Declares a record of which connection strings have had a migrator run, with a reset for one
 * connection or for all.
 */
using System.Collections.Concurrent;
using System.Data.Entity;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public interface IMigratedDatabaseCache
    {
        bool MigrationAlreadyRun(string dbConnectionString, IMigrationBehaviour migrator);
        void AfterMigrationRun(string dbConnectionString, IMigrationBehaviour migrator);
        void ResetMigrationRun(string dbConnectionString);
        void ResetAll();
    }
}
