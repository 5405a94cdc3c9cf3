/*
 * Implements IMigrationBehaviour with two Prepare overloads that do nothing, so the database is
 * left as it is.
 */
using System.Data.SQLite;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public class NullMigratorChecker : IMigrationBehaviour
    {
        public void Prepare(string connectionString)
        {
            
        }

        public void Prepare(SQLiteConnection connection)
        {
        }
    }
}
