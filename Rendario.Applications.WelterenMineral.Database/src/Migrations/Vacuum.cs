using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  // To clean up the database and reclaim space after having performed large
  // deletions, it is necessary to call the SQLite3 'VACUUM' command.
  // Unfortunately, FluentMigrator doesn't support SQLite3 vacuuming - nor any
  // other database type except PostgreSql.
  //
  // We really want to vacuum to free up space used by the mineral reference
  // spectra.
  //
  // This migration (these days, just one of many " out of fluentmigrator
  // transaction" migrations) forces FluentMigrator to issue a 'VACUUM' command
  // outside of it's transaction.

  [Migration(201804201300)]
  public class Vacuum : MreMigration
  {
    /// <summary>
    /// Nothing runs inside the transaction. The work is done in OutOfTransactionMigration.
    /// </summary>
    public override void Up()
    {
      base.Up();
    }

    /// <summary>
    /// VACUUM cannot run inside a transaction, so the compaction commands run here on the bare
    /// connection, in the order they are listed.
    /// </summary>
    public override void OutOfTransactionMigration(SQLiteConnection connection)
    {
      using (var command = connection.CreateCommand())
      {
        // https://sqlite.org/pragma.html#pragma_auto_vacuum
        foreach (var cmd in RawSql.CompactDatabaseCommands)
        {
          command.CommandText = cmd;
          command.ExecuteNonQuery();
        }
      }
    }
  }
}
