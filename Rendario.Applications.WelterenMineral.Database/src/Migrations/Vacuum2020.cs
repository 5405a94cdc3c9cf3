/*
 * Runs each SQL command from RawSql.CompactDatabaseCommands against the connection in list order,
 * with no transaction attached; Up itself only defers to the base implementation.
 */
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;
using System.Data.SQLite;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202012241314L)]
    public class Vacuum2020 : MreMigration
    {
        public override void Up()
        {
            base.Up();
        }

        public override void OutOfTransactionMigration(SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                // One command object is reused for the whole list; only its text changes between
                // executions.
                foreach (string compactDatabaseCommand in RawSql.CompactDatabaseCommands)
                {
                    command.CommandText = compactDatabaseCommand;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
