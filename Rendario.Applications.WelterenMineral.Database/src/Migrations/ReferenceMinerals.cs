/*
 * Seeds an empty reference database in a single lambda on the migration's transaction, using a
 * local Insert helper that binds its arguments as @c1, @c2 and so on in order. The grouping, its
 * levels, the palette and the Density descriptor are created first, because every mineral's rows
 * point at their ids. Each mineral then gets its own chain of four categories, with a colour for
 * each, followed by its components and its density. All ids except the Unclassified one are
 * random, so these rows can be matched across databases only by name.
 */
using System;
using System.Data;
using System.Data.SQLite;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The reference data the later migrations expect to find: the Dana classification with its
    /// levels, the Default palette, the Density property descriptor, the reference minerals whose
    /// spectra ImportTeneoSpectra imports by variety name (each given a density), and the
    /// Unclassified solid solution. SolidSolutionBinning then gives each variety its own
    /// solid solution.
    /// </summary>
    [Migration(201606221000)]
    public class ReferenceMinerals : MreMigration
    {
        // Class, group, mineral, variety, colour, density (g/cm3), chemistry (weight %).
        private static readonly (string[] Dana, string Colour, double Density, (string Element, double Percentage)[] Components)[] Minerals =
        {
            (new[] { "Silicates", "Quartz group", "Quartz", "Quartz" }, "#E0E0E0", 2.65, new[] { ("Si", 46.74), ("O", 53.26) }),
            (new[] { "Carbonates", "Calcite group", "Calcite", "Calcite" }, "#80C0FF", 2.71, new[] { ("Ca", 40.04), ("C", 12.0), ("O", 47.96) }),
            (new[] { "Oxides", "Hematite group", "Hematite", "Hematite" }, "#C00000", 5.26, new[] { ("Fe", 69.94), ("O", 30.06) }),
        };

        /// <summary>
        /// The index of each level becomes its GroupingLevel Order, 0 to 3, and also selects the
        /// Dana name and level id used in the category loop.
        /// </summary>
        private static readonly string[] DanaLevels = { "Class", "Group", "Mineral", "Mineral Variety" };

        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                // Each call opens a new command on the migration's transaction, and the values
                // fill @c1, @c2 and so on in the order they are passed.
                void Insert(string sql, params object[] values)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = t;
                        cmd.CommandText = sql;
                        for (var i = 0; i < values.Length; i++)
                        {
                            // Null becomes DBNull.Value; this is how the top category in each
                            // chain gets a null parent.
                            var parameter = new SQLiteParameter($"@c{i + 1}") { Value = values[i] ?? DBNull.Value };
                            // Guid values are bound with the Guid type; other values keep whatever
                            // type the provider infers from them.
                            if (values[i] is Guid)
                            {
                                parameter.DbType = DbType.Guid;
                            }
                            cmd.Parameters.Add(parameter);
                        }
                        cmd.ExecuteNonQuery();
                    }
                }

                // A fresh Guid is drawn on every run, so each database gets its own grouping id.
                var groupingId = Guid.NewGuid();
                Insert("INSERT INTO MineralGrouping(Id, Name) VALUES(@c1, @c2)", groupingId, "Dana classification");
                var levelIds = new Guid[DanaLevels.Length];
                for (var i = 0; i < DanaLevels.Length; i++)
                {
                    levelIds[i] = Guid.NewGuid();
                    // Order is in brackets because ORDER is an SQL keyword.
                    Insert("INSERT INTO GroupingLevel(Id, Name, [Order], MineralGrouping_Id) VALUES(@c1, @c2, @c3, @c4)", levelIds[i], DanaLevels[i], i, groupingId);
                }

                var paletteId = Guid.NewGuid();
                Insert("INSERT INTO Palette(Id, Name) VALUES(@c1, @c2)", paletteId, "Default");

                var densityId = Guid.NewGuid();
                // The Density descriptor is created here with range 0 to 23;
                // DensityPropertyDescriptor later adds one only where no row has that name.
                Insert("INSERT INTO PropertyDescriptor (Id, Name, DataType, Unit, IsCustom, IsOptional, ParentType, IsMetadata, DefaultValue, MinRange, MaxRange) " +
                       "VALUES(@c1, @c2, 2, @c3, 0, 0, 0, 0, '0', 0, 23)", densityId, "Density", "g/cm3");

                for (var m = 0; m < Minerals.Length; m++)
                {
                    var mineral = Minerals[m];
                    var mineralId = Guid.NewGuid();
                    // Position is the mineral's index in Minerals: Quartz 0, Calcite 1, Hematite
                    // 2.
                    Insert("INSERT INTO Mineral(Id, TraceMineral, Position) VALUES(@c1, 0, @c2)", mineralId, m);

                    // One category per level, each under the one before; the variety names the mineral.
                    object parentId = null;
                    // Each level appends ".01" to this code; for the second mineral the levels get
                    // 02, 02.01, 02.01.01 and 02.01.01.01.
                    var categoryId = $"{m + 1:00}";
                    for (var level = 0; level < DanaLevels.Length; level++)
                    {
                        var id = Guid.NewGuid();
                        // Categories are never shared, so two minerals in the same class still
                        // each get their own class row.
                        Insert("INSERT INTO Category(Id, Name, CategoryId, CategoryParent_Id, Level_Id) VALUES(@c1, @c2, @c3, @c4, @c5)", id, mineral.Dana[level], categoryId, parentId, levelIds[level]);
                        // Every level of a mineral's chain takes that mineral's colour in the
                        // Default palette.
                        Insert("INSERT INTO ColorPaletteCategoryAssociation(Id, Color, Palette_Id, Category_Id) VALUES(@c1, @c2, @c3, @c4)", Guid.NewGuid(), mineral.Colour, paletteId, id);
                        parentId = id;
                        categoryId += ".01";
                    }
                    // After the loop, parentId holds the variety category, the deepest one, which
                    // is what the mineral is linked to.
                    Insert("INSERT INTO MineralCategories(Mineral_Id, Category_Id) VALUES(@c1, @c2)", mineralId, parentId);

                    foreach (var component in mineral.Components)
                    {
                        Insert("INSERT INTO MineralComponent(Id, ElementSymbol, Percentage, Mineral_Id) VALUES(@c1, @c2, @c3, @c4)", Guid.NewGuid(), component.Element, component.Percentage, mineralId);
                    }
                    // The density is stored under the descriptor created above, as a double value.
                    Insert("INSERT INTO MineralProperty(Id, ValueDouble, Mineral_Id, PropertyDescriptor_Id) VALUES(@c1, @c2, @c3, @c4)", Guid.NewGuid(), mineral.Density, mineralId, densityId);
                }

                // The recipes' Unclassified solid solution: no Dana group and no end members.
                Insert("INSERT INTO SolidSolution(Id, Name) VALUES(@c1, @c2)", SolidSolutionName.Unclassified.Id, SolidSolutionName.Unclassified.AsString);
            });
        }

        /// <summary>
        /// Down refuses, so the seeded reference data cannot be rolled back.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
