/*
 * Clears every modal-mineral record and inserts the unmeasured mineral into Mineral, keyed by its
 * Guid with the values 0 and -1. The insert runs on the migration's connection and transaction,
 * and Down throws, so it cannot be rolled back.
 */
using System;
using Rendario.Applications.WelterenMineral.BasicTypes;
using FluentMigrator;
using System.Data;
using System.Data.SQLite;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201611081316)]
    public class AddUnmeasuredMineral : MreMigration
    {
        public override void Up()
        {
            Execute.Sql("DELETE FROM ModalMinRecords");

            Execute.WithConnection((c, t) =>
            {
                // With no column list, the three values fill Mineral by position, so they must
                // match that table's column count and order.
                const string sql = @"INSERT INTO Mineral 
                                                 VALUES (@id, 0, -1)";
                using (IDbCommand command = c.CreateCommand())
                {
                    command.Transaction = t;
                    command.CommandText = sql;
                    command.Parameters.Add(
                        new SQLiteParameter(
                            "@Id",
                            DbType.Guid) { Value = MineralId.Unmeasured.AsGuid });
                    command.ExecuteNonQuery();
                }
            });
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
