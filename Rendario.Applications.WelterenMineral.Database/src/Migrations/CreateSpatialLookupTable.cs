/*
 * Moves spatial lookup of measured points into a new MeasuredPointSpatialLookup table keyed by
 * tile set, tile and position. It then drops the old index on MeasuredPoints and copies every
 * existing point's coordinates and Id into the new table. Rolling back is refused.
 */
using System;
using System.Linq;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201507101610)]
    public class CreateSpatialLookupTable : Migration
    {
        public override void Up()
        {
            // The five columns form one composite primary key, so each tile set, tile and position
            // holds at most one row, and duplicates in MeasuredPoints would make the copy below
            // fail.
            Create.Table("MeasuredPointSpatialLookup")
                .WithColumn("TileSetId").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("TileX").AsInt32().NotNullable().PrimaryKey()
                .WithColumn("TileY").AsInt32().NotNullable().PrimaryKey()
                .WithColumn("PositionX").AsInt32().NotNullable().PrimaryKey()
                .WithColumn("PositionY").AsInt32().NotNullable().PrimaryKey()
                .WithColumn("MeasuredPoint_Id").AsGuid();

            // Within each tile set the index orders Y before X, both for tiles and for positions.
            Create.Index()
                .OnTable("MeasuredPointSpatialLookup")
                .OnColumn("TileSetId").Ascending()
                .OnColumn("TileY").Ascending()
                .OnColumn("TileX").Ascending()
                .OnColumn("PositionY").Ascending()
                .OnColumn("PositionX").Ascending();

            Delete.Index("IX_XRayPositionRecords_TileSetId_TileY_TileX_PositionY_PositionX")
                .OnTable("MeasuredPoints");

            Execute.Sql("INSERT INTO MeasuredPointSpatialLookup (TileSetId, TileX, TileY, PositionX, PositionY, MeasuredPoint_Id)" +
                        " SELECT TileSetId, TileX, TileY, PositionX, PositionY, Id FROM MeasuredPoints;");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
