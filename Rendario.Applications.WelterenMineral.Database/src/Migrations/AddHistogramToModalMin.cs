/*
 * Empties the modal-mineral records, adds a histogram id and a brightest dominant pixel column to
 * them, and inserts the unclassified mineral into Mineral. It then raises a max range of 255 to
 * 256 for the BSE and CountRate property descriptors. Down throws, so this is one-way.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.BasicTypes;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201610111221)]
    public class AddHistogramToModalMin : MreMigration
    {
        public override void Up()
        {
            // Rows are cleared before the columns are added, so no old record is left carrying the
            // default empty Guid and zero.
            Execute.Sql("DELETE FROM ModalMinRecords");

            Alter.Table("ModalMinRecords")
                .AddColumn("BseHistogramId").AsGuid().NotNullable().WithDefaultValue(Guid.Empty);
            Alter.Table("ModalMinRecords")
                .AddColumn("BrightestDominantPixel").AsDouble().NotNullable().WithDefaultValue(0);

            // Raw ADO.NET on the migration's own connection is used so the row Id can come from
            // MineralId as a Guid parameter.
            Execute.WithConnection((c, t) =>
            {
                const string sql = @"INSERT INTO Mineral 
                                                 VALUES (@id, 0, -1)";
                using (IDbCommand command = c.CreateCommand())
                {
                    // Joining the migration transaction keeps this insert in the same unit of work
                    // as the schema changes around it.
                    command.Transaction = t;
                    command.CommandText = sql;
                    command.Parameters.Add(
                        new SQLiteParameter(
                            "@Id",
                            DbType.Guid) { Value = MineralId.Unclassified.AsGuid });
                    command.ExecuteNonQuery();
                }
            });

            Execute.Sql(@"UPDATE PropertyDescriptor
                  SET MaxRange = 256
                  WHERE MaxRange = 255
                  AND Name IN ('BSE', 'CountRate');");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
