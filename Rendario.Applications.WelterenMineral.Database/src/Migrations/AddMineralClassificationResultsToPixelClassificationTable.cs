/*
 * Sets up a spatial lookup for pixel classification results. Up first runs the inherited migration
 * step, then creates a table keyed on a tile set id and four region-bound columns, with a measured
 * point id column. Last, it adds an ascending index over those five key columns.
 */
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System;
    using System.Data.SQLite;
    using System.Linq;

    using FluentMigrator;
    using FluentMigrator.Expressions;
    using FluentMigrator.Runner;
    
    using Utils;
    using Utils.Databases;
    using Utils.Databases.Migrations;

    /// <summary>
    /// Purpose of this migration is to create the spatial lookup table for the
    /// pixel classification results.  
    /// </summary>
    /// <seealso cref="FluentMigrator.Migration" />
    [Migration(201806191410)]
    public class AddMineralClassificationResultsToPixelClassificationTable : MreMigration
    {
        /// <summary>
        /// Performs the forward database migration.
        /// </summary>
        public override void Up()
        {
            // Runs the inherited Up first, so its steps come before the new table and index.
            base.Up();
    
            // The primary key spans five columns, so a tile set can have one row per distinct
            // bounds rectangle. MeasuredPoint_Id is not part of the key.
            this.MreCreate.MreTable("PixelClassificationSpatialLookup")
                        .WithColumn("TileSetId").AsGuid().NotNullable().PrimaryKey()
                        .WithColumn("GlobalRepresentedRegionBounds_MinX").AsInt32().Nullable().PrimaryKey()
                        .WithColumn("GlobalRepresentedRegionBounds_MaxX").AsInt32().Nullable().PrimaryKey()
                        .WithColumn("GlobalRepresentedRegionBounds_MinY").AsInt32().Nullable().PrimaryKey()
                        .WithColumn("GlobalRepresentedRegionBounds_MaxY").AsInt32().Nullable().PrimaryKey()
                        .WithColumn("MeasuredPoint_Id").AsGuid();

            // This index must follow the table creation because it names that table. It lists the
            // key columns in the same order, each ascending.
            this.Create.Index()
                    .OnTable("PixelClassificationSpatialLookup")
                    .OnColumn("TileSetId")
                    .Ascending().OnColumn("GlobalRepresentedRegionBounds_MinX").Ascending()
                    .OnColumn("GlobalRepresentedRegionBounds_MaxX").Ascending()
                    .OnColumn("GlobalRepresentedRegionBounds_MinY").Ascending()
                    .OnColumn("GlobalRepresentedRegionBounds_MaxY").Ascending();
        }
    }
}
