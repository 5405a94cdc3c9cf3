using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The tables and columns the logic migrations (tile visibility, long axis and equivalent ellipse) and the
    /// particle finder read and write: acquisition tiles with their visible parts, the particles' size measures,
    /// the measured points' global bounds as a view over the pixel classifications, and the stored element deportment.
    /// </summary>
    [Migration(202102091230)]
    public class TileVisibilityAndSizeColumns : MreMigration
    {
        private const string CreateMeasurementPointGlobalPositionSql = @"CREATE VIEW MeasurementPointGlobalPosition AS
    SELECT Id AS MeasuredPointId,
        GlobalRepresentedRegionBounds_MinX AS MinX, GlobalRepresentedRegionBounds_MinY AS MinY,
        GlobalRepresentedRegionBounds_MaxX AS MaxX, GlobalRepresentedRegionBounds_MaxY AS MaxY
    FROM PixelClassifications
    WHERE GlobalRepresentedRegionBounds_MinX IS NOT NULL AND GlobalRepresentedRegionBounds_MinY IS NOT NULL
        AND GlobalRepresentedRegionBounds_MaxX IS NOT NULL AND GlobalRepresentedRegionBounds_MaxY IS NOT NULL";

        public override void Up()
        {
            Alter.Table("ParticleCompositionProperty")
                .AddColumn("LongAxis").AsDouble().Nullable()
                .AddColumn("EquivalentEllipseLength").AsDouble().Nullable();
            Create.Table("AcquisitionTile")
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("TileSetId").AsGuid().NotNullable()
                .WithColumn("TileIdX").AsInt32().NotNullable()
                .WithColumn("TileIdY").AsInt32().NotNullable()
                .WithColumn("BoundsX").AsInt32().NotNullable()
                .WithColumn("BoundsY").AsInt32().NotNullable()
                .WithColumn("BoundsWidth").AsInt32().NotNullable()
                .WithColumn("BoundsHeight").AsInt32().NotNullable();
            Create.Table("AcquisitionTilePartVisible")
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("AcquisitionTileId").AsGuid().NotNullable()
                .WithColumn("X").AsInt32().NotNullable()
                .WithColumn("Y").AsInt32().NotNullable()
                .WithColumn("Width").AsInt32().NotNullable()
                .WithColumn("Height").AsInt32().NotNullable();
            Execute.Sql(CreateMeasurementPointGlobalPositionSql);
            // The element deportment the classification stores per mineral (BulkMIneralogyFactory reads it back).
            if (!Schema.Table("CompositionalRangeDeportment").Exists())
            {
                Create.Table("CompositionalRangeDeportment")
                    .WithColumn("TileSet_Id").AsGuid().NotNullable().PrimaryKey()
                    .WithColumn("AtomicNumber").AsInt32().NotNullable().PrimaryKey()
                    .WithColumn("CompositionalRangeId").AsGuid().NotNullable().PrimaryKey()
                    .WithColumn("Percentage").AsDouble().NotNullable();
            }
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
