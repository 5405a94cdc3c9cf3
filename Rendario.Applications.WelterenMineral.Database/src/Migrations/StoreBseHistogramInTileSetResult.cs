/*
 * Moves each TileSetResult's gzipped BSE data out of a blob column and into a separate Histogram
 * table holding DataX and DataY binaries. TileSetResults is rebuilt to reference that table
 * through BseHistogram_Id. Up renames the old table and creates both new tables. It then reads and
 * decodes every old row, inserts one Histogram row and one result row per row read, and finally
 * drops the old table. Result Ids are newly generated rather than copied, and Porosity is left
 * null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// This is the earliest of the migrations here, and its Histogram table and BseHistogram_Id
    /// column are later reworked by MineralTextureHistograms.
    /// </summary>
    [Migration(201510151455)]
    public class StoreBseHistogramInTileSetResult : MreMigration
    {
        /// <summary>
        /// Holds the decoded histogram and porosity threshold for one old row, keyed in the
        /// dictionary below by its quoted TileSet_Id.
        /// </summary>
        private struct Horace
        {
            public Histogram Histogram { get; set; }
            public int PorosityThreshold { get; set; }
        }
        public override void Down()
        {
            throw new NotSupportedException();
        }

        public override void Up()
        {
            // Renaming first frees the TileSetResults name for the new table and keeps the old
            // BseData readable until the final DROP.
            Rename.Table("TileSetResults")
                .To("old_TileSetResults");

            var histogramTable = MreCreate.MreTable("Histogram");
            histogramTable.WithColumn("Id").AsGuid().PrimaryKey();
            histogramTable.WithColumn("DataX").AsBinary().NotNullable();
            histogramTable.WithColumn("DataY").AsBinary().NotNullable();

            var resultsTable = MreCreate.MreTable("TileSetResults");
            resultsTable.WithColumn("Id").AsGuid().PrimaryKey();
            resultsTable.WithColumn("TileSet_Id").AsGuid();
            resultsTable.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            resultsTable.WithColumn("BseHistogram_Id").AsGuid();
            resultsTable.SQLiteForeignKey("fk_BseHistogram", null, "Histogram", "Id").OnDeleteOrUpdate(Rule.Cascade);
            resultsTable.WithColumn("PorosityThreshold").AsInt32().NotNullable();
            // MineralTextureHistograms (201511041103) carries Porosity over from this table.
            resultsTable.WithColumn("Porosity").AsFloat().Nullable();

            Execute.WithConnection((c, t) =>
            {
                var extantResults =
                    new Dictionary<string, Horace>();
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    // SQLite's quote() returns TileSet_Id as SQL literal text. That string can
                    // then be concatenated straight into the later INSERT and still store the same
                    // value.
                    command.CommandText = "SELECT quote(TileSet_Id), PorosityThreshold, BseData from old_TileSetResults;";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // GetBytes with a null buffer returns the field's total length. The
                            // array is one byte shorter, so the final byte of the stored blob is
                            // not passed to Unzip.
                            var unzippedData = new byte[reader.GetBytes(2, 0, null, 0, Int32.MaxValue) - 1];
                            reader.GetBytes(2, 0, unzippedData, 0, unzippedData.Length);
                            var histogram = Histogram.CreateHistogram(
                                GZip.Unzip<IReadOnlyList<float>>(unzippedData),
                                256, 0, 256);
                            var data = new Horace
                            {
                                Histogram = histogram,
                                PorosityThreshold = reader.GetInt32(1)
                            };
                            // Dictionary.Add throws on a duplicate key, so two old rows with the
                            // same TileSet_Id abort the migration.
                            extantResults.Add(reader.GetString(0), data);
                        }
                    }
                }

                foreach (var aTileSetResult in extantResults)
                {
                    // The new Id is concatenated into the SQL as a literal, while the binary DataX
                    // and DataY are bound as parameters.
                    var histoId = SQLiteHelper.GetNewGuid();
                    using (var command = c.CreateCommand())
                    {
                        var createHistoSql = "INSERT INTO Histogram (Id, DataX, DataY) VALUES (" + histoId + ", @c1, @c2 );";
                        command.Transaction = t;
                        command.CommandText = createHistoSql;
                        command.Parameters.Add(new SQLiteParameter("@c1", DbType.Binary)
                        {
                            Value = aTileSetResult.Value.Histogram.DataX
                        });
                        command.Parameters.Add(new SQLiteParameter("@c2", DbType.Binary)
                        {
                            Value = aTileSetResult.Value.Histogram.DataY
                        });
                        command.ExecuteNonQuery();
                    }

                    // A new Id is generated here, so migrated results do not keep their old Ids.
                    var id = SQLiteHelper.GetNewGuid();
                    // Porosity is not in the column list, so every migrated row stores NULL there.
                    var insertSql = "INSERT INTO TileSetResults (Id, TileSet_Id, PorosityThreshold, BseHistogram_Id) VALUES " +
                                "( " + id + ", " + aTileSetResult.Key + ", " + aTileSetResult.Value.PorosityThreshold +
                                ", " + histoId + ");";
                    using (var command = c.CreateCommand())
                    {
                        command.Transaction = t;
                        command.CommandText = insertSql;
                        command.ExecuteNonQuery();
                    }
                }
                
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    // The drop runs after all rows are copied and uses the same transaction as the
                    // inserts.
                    command.CommandText = "DROP TABLE old_TileSetResults";
                    command.ExecuteNonQuery();
                }
            });
        }
    }
}
