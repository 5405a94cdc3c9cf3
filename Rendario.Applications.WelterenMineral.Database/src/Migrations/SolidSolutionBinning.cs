/*
 * Replaces the PixelClassifications table, adds a Series flag to SolidSolution, and then creates
 * one non-series solid solution for each mineral variety in the category tree, linking each to its
 * mineral. Up queues FluentMigrator expressions that run in the order they are declared. This
 * order matters: the Series column must exist before the inserts, and the first WithConnection
 * delegate fills the shared `data` list before the second one reads it. Solid solution ids come
 * from `_guidFactory`, which builds a name string from each row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using Rendario.Applications.WelterenMineral.Utils;
using FluentMigrator;
using Newtonsoft.Json;
using GuidUtility = Rendario.Applications.WelterenMineral.Utils.GuidUtility;

namespace  Rendario.Applications.WelterenMineral.Database.Migrations
{

    /// <summary>
    /// FluentMigrator runs migrations in ascending order of this version number.
    /// </summary>
    [Migration(201902071500)]
    public class SolidSolutionBinning : MreMigration
    {
        public override void Up()
        {
            // Dropping the table discards every stored classification. The replacement uses a
            // different schema instead of being altered in place.
            Delete.Table("PixelClassifications");
            //Drop existing table and create new table
            MreCreate.MreTable("PixelClassifications")
                .WithColumn("Id").AsGuid().PrimaryKey()
                .SQLiteForeignKey("fk_MeasuredPoint", referencedTable: "MeasuredPoints", primaryColumns: "Id")
                    .OnDeleteOrUpdate(Rule.Cascade)
                .WithColumn("AnalysisConfidence").AsDouble().Nullable()
                .WithColumn("CountRate").AsDouble()
                .WithColumn("CompositionStore").AsString().Nullable()
                .WithColumn("DominantSolidSolutionId").AsGuid().Nullable()
                .SQLiteForeignKey("fk_SolidSolution", referencedTable: "SolidSolution", primaryColumns: "Id")
                    .OnDeleteOrUpdate(Rule.Cascade)
                .WithColumn("DominantSolidSolutionBinDescription").AsString().Nullable()
                .WithColumn("GlobalPositionX").AsInt32()
                .WithColumn("GlobalPositionY").AsInt32()
                .WithColumn("GlobalRepresentedRegionBounds_MinX").AsInt32()
                .WithColumn("GlobalRepresentedRegionBounds_MaxX").AsInt32()
                .WithColumn("GlobalRepresentedRegionBounds_MinY").AsInt32()
                .WithColumn("GlobalRepresentedRegionBounds_MaxY").AsInt32();

            //Add Column for Series flag in Solid Solution Table
            Alter.Table("SolidSolution").AddColumn("Series").AsBoolean().WithDefaultValue(true);

            //Populate SolidSolution table with Solid Solutions corresponding to 
            //existing mineral varieties
            AddSolidSolutionsForMineralVarieties();
        }

        /// <summary>
        /// The first delegate builds the name that identifies a row, and the factory passes in the
        /// suffix. For example, with VarietyName "A", suffix "2", MineralCategoryId "B",
        /// MineralCategoryName "C" and GroupCategoryName "D", it returns "A2_B_C_D". The second
        /// delegate turns that name into a Guid through GuidUtility.CreateSolidSolutionGuid.
        /// </summary>
        private readonly PredictableNonCollidingGuidFactory<object> _guidFactory = new PredictableNonCollidingGuidFactory<object>(
            (dynamic d, string nameSuffix) =>
            { 
                var delimiter = "_";
                return $"{d.VarietyName}{nameSuffix}{delimiter}{d.MineralCategoryId}{delimiter}{d.MineralCategoryName}{delimiter}{d.GroupCategoryName}";
            },
            (s) => GuidUtility.CreateSolidSolutionGuid(s));

        private void AddSolidSolutionsForMineralVarieties()
        {
            // The innermost query selects categories at the 'Mineral Variety' level together with
            // their parent. The parent's own parent is then joined in as the group, and
            // MineralCategories maps each variety to its mineral ids. The resulting columns are: 0
            // MineralId, 1 VarietyCategoryId, 2 Name, 3 CategoryId, 4 MineralCategoryName, 5
            // MineralCategoryId, 6 GroupCategoryId, 7 GroupCategoryName.
            string mineralVarietiesSQL = @"SELECT b.Mineral_Id as MineralId, a.* from 
                                        (SELECT a.*, groupParent.Id as GroupCategoryId, groupParent.Name as GroupCategoryName FROM
                                        (SELECT c.Id as VarietyCategoryId, c.Name, c.CategoryId, mineralParent.name as MineralCategoryName, mineralParent.CategoryParent_Id as MineralCategoryId FROM Category c 
                                        JOIN Category mineralParent ON c.CategoryParent_Id = mineralParent.Id
                                        WHERE c.Level_Id =
                                        (SELECT Id FROM GroupingLevel WHERE Name='Mineral Variety')) a
                                        JOIN Category groupParent ON a.MineralCategoryId = groupParent.Id
                                        Order by Name) a
                                        JOIN MineralCategories b ON a.VarietyCategoryId = b.Category_id
                                        ";
            // This list is shared between the two WithConnection delegates. It is only populated
            // once the first delegate runs, which happens during migration execution and not while
            // Up is building expressions.
            List<object> data = new List<object>();

            //Read in data
            Execute.WithConnection((c, t )=> {
                // Each command is given the migration's transaction, so a failure in either
                // delegate is handled together with the rest of this migration.
                using (var varietiesCommand = c.CreateCommand())
                {
                    varietiesCommand.Transaction = t;
                    varietiesCommand.CommandText = mineralVarietiesSQL;
                    using (var r = varietiesCommand.ExecuteReader())
                    { 
                        while (r.Read())
                        {
                            // Reads use fixed column positions, so any change to the SELECT list
                            // or join order in the query shifts which values land in each field.
                            var categoryId = r.GetGuid(0);
                            var categoryName = r.GetString(2);
                            var mineralParentCategoryName = r.GetString(3);
                            var mineralParentMineralId = r.GetString(4);
                            var mineralParentCategoryId = r.GetGuid(6);
                            var groupParentCategoryName = r.GetString(7);
                            // Rows are stored as anonymous objects and read back through dynamic,
                            // so a misspelled property name fails only at run time.
                            data.Add(new
                            {
                                MineralId = categoryId,
                                VarietyName = categoryName,
                                GroupCategoryId = mineralParentCategoryId,
                                GroupCategoryName = groupParentCategoryName,
                                MineralCategoryName = mineralParentMineralId,
                                MineralCategoryId = mineralParentCategoryName
                            });
                        }
                    }
                }
            });

            Execute.WithConnection((c, t) => {
                foreach (dynamic dataRow in data)
                {
                    // The same factory instance is used for every row in this run, and the id it
                    // returns is used for both inserts below.
                    var solidSolutionId = _guidFactory.GenerateGuidWithoutCollission(dataRow);
                    using (var solidSolutionInsert = c.CreateCommand())
                    {
                        solidSolutionInsert.Transaction = t;
                        // Category_Id is set to the group category, not to the variety's own
                        // category.
                        solidSolutionInsert.CommandText = @"INSERT INTO SolidSolution(Id, Name, Category_Id, Series)
                                VALUES(@c1,@c2,@c3,@c4);";
                        solidSolutionInsert.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value =  solidSolutionId  });
                        solidSolutionInsert.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = dataRow.VarietyName});
                        solidSolutionInsert.Parameters.Add(new SQLiteParameter("@c3", DbType.Guid) { Value = dataRow.GroupCategoryId });
                        // Series is set to false explicitly, overriding the column default of
                        // true. That default applies only to rows that already existed.
                        solidSolutionInsert.Parameters.Add(new SQLiteParameter("@c4", DbType.Boolean) { Value = false });
                        solidSolutionInsert.ExecuteNonQuery();
                    }

                    // Each variety's mineral is linked to the solid solution created for that row.
                    using (var mineralSolidSolutionLinkerinsert = c.CreateCommand())
                    {
                        mineralSolidSolutionLinkerinsert.Transaction = t;
                        mineralSolidSolutionLinkerinsert.CommandText = @"INSERT INTO SolidSolutionMinerals(Mineral_Id, SolidSolution_Id)
                                VALUES(@c1,@c2);";
                        mineralSolidSolutionLinkerinsert.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = dataRow.MineralId});
                        mineralSolidSolutionLinkerinsert.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = solidSolutionId});
                        mineralSolidSolutionLinkerinsert.ExecuteNonQuery();
                    }
                }
            });
        }

        public override void Down()
        {
        }
    }
}
