/*
 * Declares two contracts. One prepares a database from a connection string or an open
 * SQLiteConnection. The other marks a migration that MreMigrationRunner hands a transaction to and
 * later runs outside that transaction.
 */
using System.Data.SQLite;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Processors;
using FluentMigrator.Runner.VersionTableInfo;
using NLog;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public interface IMigrationBehaviour
    {
        void Prepare(string connectionString);

        void Prepare(SQLiteConnection connection);
    }

    public interface IMreMigration
    {
        SQLiteTransaction Transaction { get; set; }

        void OutOfTransactionMigration(SQLiteConnection connection);
    }
}
