/*
 * Brings a database up to what the classification needs, and every step checks first, so a
 * database that already has part of it keeps its rows. The two tables are created only when
 * absent. The Unclassified solid solution, its range definition and its range are each inserted
 * only when missing, in that order, because each later insert reads the row before it. The default
 * palette and its 92 element colours are added only to a database with no palette at all. Unlike
 * the other migrations, it derives from FluentMigrator's Migration directly rather than
 * MreMigration.
 */
using System;
using System.Data;
using System.Data.SQLite;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// What a classification reads and writes besides the newer measurement tables, where a database lacks it: the
    /// element assay per phase (CompositionalRangeAssay), the element quantification per measured point
    /// (ElementalClassificationRecords), the Unclassified solid solution every recipe's solid solutions end with (with its full range), and a
    /// default element palette (hydrogen to uranium, white) for the recipes of a database that has none; the BSE, count
    /// rate and spectral match descriptors (which FixDuplicateBsePropertyDescriptor wrote as spectrum properties) are
    /// the measured item properties the classification's histograms are made of.
    /// </summary>
    [Migration(202103011400)]
    public class ClassificationResultTablesAndUnclassifiedSolidSolution : Migration
    {
        /// <summary>
        /// Fixed ids give the same rows in every database where this migration creates them; the
        /// Unclassified row keeps this id only when this migration is the one that inserts it.
        /// </summary>
        private static readonly Guid UnclassifiedSolidSolutionId = new Guid("C2A7E3F1-6B8D-4C1E-A5F9-0D3B7E2C4A61");
        private static readonly Guid DefaultElementPaletteId = new Guid("7D4F1B2E-3C5A-4E8D-B6F0-9A1C2E3D4B5F");
        /// <summary>
        /// The upper bound of the colour loop, so atomic numbers 1 to 92 each get one row.
        /// </summary>
        private const int Uranium = 92;

        public override void Up()
        {
            // The existence check lets this run on a database that already has the table, where
            // Create.Table would otherwise fail.
            if (!Schema.Table("CompositionalRangeAssay").Exists())
            {
                Create.Table("CompositionalRangeAssay")
                    .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                    .WithColumn("TileSet_Id").AsGuid().NotNullable()
                    .WithColumn("CompositionalRangeId").AsGuid().NotNullable()
                    .WithColumn("AtomicNumber").AsInt32().NotNullable()
                    .WithColumn("Percentage").AsDouble().NotNullable();
            }

            if (!Schema.Table("ElementalClassificationRecords").Exists())
            {
                // Id and Element together form a composite primary key, so each point stores one
                // concentration per element.
                Create.Table("ElementalClassificationRecords")
                    .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                    .WithColumn("Element").AsInt32().NotNullable().PrimaryKey()
                    .WithColumn("Concentration").AsDouble().NotNullable();
            }

            // This only updates rows with these names; a database missing one of them simply has
            // fewer rows updated, and nothing fails.
            Execute.Sql("UPDATE PropertyDescriptor SET ParentType = 2 WHERE Name IN ('BSE', 'CountRate', 'SpectralMatch')");

            Execute.WithConnection((c, t) =>
            {
                using (var command = c.CreateCommand())
                {
                    // Each command is put on the migration's transaction, so a failure rolls back
                    // everything this lambda wrote.
                    command.Transaction = t;
                    // The check goes by name, not id, so a database that already has an
                    // Unclassified row, for example one added by ReferenceMinerals under a
                    // different id, gets no second one.
                    command.CommandText = @"
INSERT INTO SolidSolution (Id, Name, Category_Id, Series)
SELECT @id, 'Unclassified', NULL, 0
WHERE NOT EXISTS (SELECT 1 FROM SolidSolution WHERE Name = 'Unclassified');";
                    command.Parameters.Add(new SQLiteParameter("@id", DbType.Guid) { Value = UnclassifiedSolidSolutionId });
                    command.ExecuteNonQuery();
                }

                // Its full range, under the id the classified pixels of unmatched points are stored with.
                var range = SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange;
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    // The definition takes its SolidSolutionId from whichever Unclassified row
                    // exists, and LIMIT 1 keeps it to one row even if several share the name. Both
                    // inserts are skipped when a row with their id already exists, so running this
                    // again adds nothing. The range gets an empty RangeStore and EntireRangeFlag
                    // 1.
                    command.CommandText = @"
INSERT INTO SolidSolutionCompositionalRangeDefinition (Id, SolidSolutionId, RecipeId, VertexStore)
SELECT @definition, Id, NULL, NULL FROM SolidSolution WHERE Name = 'Unclassified'
AND NOT EXISTS (SELECT 1 FROM SolidSolutionCompositionalRangeDefinition WHERE Id = @definition) LIMIT 1;
INSERT INTO SolidSolutionCompositionalRange (Id, SolidSolutionCompositionalRangeDefinitionId, Name, Colour, RangeStore, EntireRangeFlag)
SELECT @range, @definition, @name, @colour, '[]', 1 WHERE NOT EXISTS (SELECT 1 FROM SolidSolutionCompositionalRange WHERE Id = @range);";
                    // The definition id is derived from the Unclassified name, so it comes out the
                    // same in every database.
                    command.Parameters.Add(new SQLiteParameter("@definition", DbType.Guid) { Value = GuidUtility.CreateSolidSolutionCompositionalRangeDefinitionGuid(SolidSolutionName.Unclassified.AsString) });
                    command.Parameters.Add(new SQLiteParameter("@range", DbType.Guid) { Value = range.Id });
                    command.Parameters.Add(new SQLiteParameter("@name", DbType.String) { Value = range.Name });
                    command.Parameters.Add(new SQLiteParameter("@colour", DbType.String) { Value = range.ColourStore });
                    command.ExecuteNonQuery();
                }

                // This return leaves only the lambda, so the Unclassified rows inserted above stay
                // in place even when a palette exists.
                if (Count(c, t, "SELECT COUNT(*) FROM ElementPalette") != 0)
                {
                    return;
                }

                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    command.CommandText = "INSERT INTO ElementPalette (Id, Name) VALUES (@id, 'Default')";
                    command.Parameters.Add(new SQLiteParameter("@id", DbType.Guid) { Value = DefaultElementPaletteId });
                    command.ExecuteNonQuery();
                }

                // Every element gets its own command with the same colour, and its SortOrder
                // equals its atomic number; iron, for example, is stored with atomic number 26 and
                // sort order 26.
                for (var atomicNumber = 1; atomicNumber <= Uranium; atomicNumber++)
                {
                    using (var command = c.CreateCommand())
                    {
                        command.Transaction = t;
                        command.CommandText = "INSERT INTO ElementColours (ElementPalette_Id, AtomicNumber, Colour, DefaultChecked, SortOrder) VALUES (@id, @z, '#FFFFFFFF', 0, @z)";
                        command.Parameters.Add(new SQLiteParameter("@id", DbType.Guid) { Value = DefaultElementPaletteId });
                        command.Parameters.Add(new SQLiteParameter("@z", DbType.Int32) { Value = atomicNumber });
                        command.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// SQLite returns COUNT(*) as a 64-bit integer, which is why the scalar is cast to long.
        /// </summary>
        private static long Count(IDbConnection c, IDbTransaction t, string sql)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText = sql;
                return (long)command.ExecuteScalar();
            }
        }

        public override void Down()
        {
            // Rolling this back is refused, so once it has run, the only way back is a restored
            // copy of the database.
            throw new NotSupportedException();
        }
    }
}
