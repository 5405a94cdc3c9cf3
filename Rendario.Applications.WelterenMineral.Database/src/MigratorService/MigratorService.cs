using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.Database.Migrations;
using Rendario.Applications.WelterenMineral.Database.MigratorService.Interfaces;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.Database.MigratorService.Interfaces
{
    /// <summary>
    /// Checks a measurement database's migrations against the ones this program knows.
    /// </summary>
    public interface IMigratorService
    {
        /// <summary>
        /// Throws InvalidDatasetException when the database holds a migration this program does not
        /// know (it was upgraded by a newer version).
        /// </summary>
        void ThrowIfDataFromFutureVersion(SQLiteConnection connection);
    }
}

namespace Rendario.Applications.WelterenMineral.Database.MigratorService
{
    public class MeasurementMigratorService : IMigratorService
    {
        public void ThrowIfDataFromFutureVersion(SQLiteConnection connection)
        {
            new MigrationChecker(typeof(InitialMREMigration)).ThrowIfUnknownMigrationsPresent(connection);
        }
    }
}
