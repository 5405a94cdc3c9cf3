/*
 * Replaces the BSE-specific histogram link on TileSetResults with a general Histogram_Id that is
 * tagged by a PropertyDescriptor, with optional Mineral_Id and AtomicNumber columns. Up renames
 * the old table and creates the new one, then inserts three numeric PropertyDescriptor rows (BSE,
 * CountRate, SpectralMatch) on the supplied connection and transaction. It then copies every old
 * result across, pointing each one at the BSE descriptor, and drops the old table. The descriptor
 * inserts must come before the copy, because each copied row references the BSE descriptor's Id.
 * Down is not supported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// FluentMigrator runs migrations in ascending version order, so this runs after
    /// StoreBseHistogramInTileSetResult (201510151455), whose BseHistogram_Id column it reads.
    /// </summary>
    [Migration(201511041103)]
    public class MineralTextureHistograms : MreMigration
    {
        /// <summary>
        /// One buffered row of old_TileSetResults. All rows are read into a list first so that the
        /// reader is disposed before the insert commands run on the same connection.
        /// </summary>
        private struct TileSetResultToBeMigrated
        {
            public Guid Id { get; set; }
            public Guid TileSetId { get; set; }
            public Guid HistogramId { get; set; }
            public int PorosityThreshold { get; set; }
            public float? Porosity { get; set; }
        }
        /// <summary>
        /// Values for one PropertyDescriptor row. Id, MaxRange and Unit differ per property, and
        /// the static members are shared by all three rows.
        /// </summary>
        private class NewPropertyDescriptor
        {
            private NewPropertyDescriptor(int maxRange, string unit)
            {
                // A fresh Guid is made on each construction, so the Id is only stable for as long
                // as the same instance is kept.
                Id = Guid.NewGuid();
                MaxRange = maxRange;
                Unit = unit;
            }

            public Guid Id { get; private set; }
            public int MaxRange { get; private set; }
            public string Unit { get; private set; }

            public static int IsCustom => 0;
            public static int MinRange => 0;
            public static int IsMetadata => 0;
            public static int IsOptional => 0;
            /// <summary>
            /// This text is spliced into the SQL without quotes, so the column receives SQL NULL
            /// and not the string 'null'.
            /// </summary>
            public static string DefaultValue => "null";
            public static ParentTypeEnum ParentType => ParentTypeEnum.MeasuredItem;
            public static TypeEnum DataType => TypeEnum.Numeric;

            /// <summary>
            /// This builds a new dictionary with new Guids on every access. Reading it twice would
            /// give the descriptor rows and the copied results different Ids.
            /// </summary>
            public static Dictionary<string, NewPropertyDescriptor> NewProperties
                => new Dictionary<string, NewPropertyDescriptor>
                {
                    ["BSE"] = new NewPropertyDescriptor(255, "BSE Intensity"),
                    ["CountRate"] = new NewPropertyDescriptor(255, "Scaled kcps"),
                    ["SpectralMatch"] = new NewPropertyDescriptor(100, "Spectral Match %")
                };
        }
        /// <summary>
        /// The old table is dropped at the end of Up, so there is nothing to roll back to.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }

        public override void Up()
        {
            // Renaming first frees the TileSetResults name for the new schema and keeps the old
            // rows readable until the final DROP.
            Rename.Table("TileSetResults")
                .To("old_TileSetResults");
            
            // PropertyDescriptor_Id, Mineral_Id and AtomicNumber are nullable. Copied rows fill
            // only PropertyDescriptor_Id and leave the other two null.
            var resultsTable = MreCreate.MreTable("TileSetResults");
            resultsTable.WithColumn("Id").AsGuid().PrimaryKey();
            resultsTable.WithColumn("TileSet_Id").AsGuid();
            // Each foreign key cascades on delete and update, so removing a TileSet, Histogram,
            // PropertyDescriptor or Mineral also removes the results that point at it.
            resultsTable.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            resultsTable.WithColumn("Histogram_Id").AsGuid();
            resultsTable.SQLiteForeignKey("fk_Histogram", null, "Histogram", "Id").OnDeleteOrUpdate(Rule.Cascade);
            resultsTable.WithColumn("PropertyDescriptor_Id").AsGuid().Nullable();
            resultsTable.SQLiteForeignKey("fk_PropertyDescriptor", null, "PropertyDescriptor", "Id").OnDeleteOrUpdate(Rule.Cascade);
            resultsTable.WithColumn("Mineral_Id").AsGuid().Nullable();
            resultsTable.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
            resultsTable.WithColumn("AtomicNumber").AsInt32().Nullable();
            resultsTable.WithColumn("PorosityThreshold").AsInt32().NotNullable();
            resultsTable.WithColumn("Porosity").AsFloat().Nullable();

            // The dictionary is read once and held, so bseProperty.Id is the same Guid that gets
            // inserted into PropertyDescriptor below.
            Dictionary<string, NewPropertyDescriptor> propertiesToAdd = NewPropertyDescriptor.NewProperties;
            var bseProperty = propertiesToAdd["BSE"];
            if (bseProperty == null)
            {
                throw new KeyNotFoundException("Couldn't find BSE");
            }

            // Every command in this block sets Transaction = t, so the descriptor inserts, the
            // copy and the drop all run inside the migration's transaction.
            Execute.WithConnection((c, t) =>
            {
                foreach (var aNewProp in propertiesToAdd)
                {
                    var name = aNewProp.Key;
                    var valueToAdd = aNewProp.Value;
                    // Only Id is bound as a parameter, and the other values are written into the
                    // text. For CountRate this gives Unit 'Scaled kcps', MinRange 0, MaxRange 255
                    // and DefaultValue NULL, while SpectralMatch gets MaxRange 100.
                    var sqlText =
                        $"INSERT INTO PropertyDescriptor (Id, Name, DataType, Unit, IsCustom, IsOptional, ParentType, IsMetadata, " +
                        $"DefaultValue, MinRange, MaxRange) VALUES ( @Id, '{name}', {(int)NewPropertyDescriptor.DataType}, " +
                        $"'{valueToAdd.Unit}', '{NewPropertyDescriptor.IsCustom}', {NewPropertyDescriptor.IsOptional}, {(int)NewPropertyDescriptor.ParentType}, " +
                        $"{NewPropertyDescriptor.IsMetadata}, {NewPropertyDescriptor.DefaultValue}, {NewPropertyDescriptor.MinRange}, " +
                        $"{valueToAdd.MaxRange});";
                    using (var command = c.CreateCommand())
                    {
                        command.Transaction = t;
                        command.CommandText = sqlText;
                        command.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid)
                        {
                            Value = valueToAdd.Id
                        });
                        command.ExecuteNonQuery();
                    }
                }

                var extantResults = new List<TileSetResultToBeMigrated>();
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    // BseHistogram_Id is the column created by StoreBseHistogramInTileSetResult.
                    // Its values move into the new Histogram_Id column.
                    command.CommandText = "SELECT Id, TileSet_Id, BseHistogram_Id, PorosityThreshold, Porosity from old_TileSetResults;";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var id = reader.GetGuid(0);
                            var tileSetId = reader.GetGuid(1);
                            var histId = reader.GetGuid(2);
                            var porosityThreshold = reader.GetInt32(3);
                            // A NULL Porosity is read as a null float? instead of calling
                            // GetFloat, which cannot return DBNull.
                            var porosity = !reader.IsDBNull(4) ? (float?)reader.GetFloat(4) : null;
                            extantResults.Add(new TileSetResultToBeMigrated
                            {
                                Id = id,
                                HistogramId = histId,
                                PorosityThreshold = porosityThreshold,
                                TileSetId = tileSetId,
                                Porosity = porosity
                            });
                        }
                    }
                }

                // Each copied row keeps its original Id, TileSet_Id, histogram, threshold and
                // porosity. Every copy is tagged with the BSE descriptor, so existing histograms
                // become BSE histograms.
                foreach (var setResult in extantResults)
                {
                    using (var command = c.CreateCommand())
                    {
                        command.Transaction = t;
                        command.CommandText = "INSERT INTO TileSetResults " +
                                              "(Id, TileSet_Id, PorosityThreshold, Porosity, Histogram_Id, " +
                                              "AtomicNumber, PropertyDescriptor_Id, Mineral_Id) " +
                                              "VALUES (@Id, @TileSetId, @PorosityThreshold, @Porosity, @HistogramId, " +
                                              "null, @PropertyDescriptorId, @Mineral_Id);";
                        command.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = setResult.Id });
                        command.Parameters.Add(new SQLiteParameter("@TileSetId", DbType.Guid) { Value = setResult.TileSetId });
                        command.Parameters.Add(new SQLiteParameter("@PorosityThreshold", DbType.Int32) { Value = setResult.PorosityThreshold });
                        command.Parameters.Add(new SQLiteParameter("@Porosity", DbType.Single) { Value = setResult.Porosity });
                        command.Parameters.Add(new SQLiteParameter("@HistogramId", DbType.Guid) { Value = setResult.HistogramId });
                        command.Parameters.Add(new SQLiteParameter("@PropertyDescriptorId", DbType.Guid) { Value = bseProperty.Id });
                        command.Parameters.Add(new SQLiteParameter("@Mineral_Id", DbType.Guid) { Value = null });
                        command.ExecuteNonQuery();
                    }
                }
                
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    // The old table is dropped only after every row has been copied.
                    command.CommandText = "DROP TABLE old_TileSetResults";
                    command.ExecuteNonQuery();
                }
            });
        }
    }
}
