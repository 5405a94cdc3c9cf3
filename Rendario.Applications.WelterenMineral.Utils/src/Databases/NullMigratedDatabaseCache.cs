/*
 * An IMigratedDatabaseCache that records nothing, so each check lets migration run again.
 */
namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    //https://sourcemaking.com/design_patterns/null_object
    public class NullMigratedDatabaseCache : IMigratedDatabaseCache
    {
        public void AfterMigrationRun(string dbConnectionString, IMigrationBehaviour migrator)
        {
        }

        public void ResetAll()
        {
        }

        public void ResetMigrationRun(string dbConnectionString)
        {
        }

        public bool MigrationAlreadyRun(string dbConnectionString, IMigrationBehaviour migrator)
        {
            // Never reports an earlier run, so Prepare is invoked on every connect.
            return false;
        }
    }
}
