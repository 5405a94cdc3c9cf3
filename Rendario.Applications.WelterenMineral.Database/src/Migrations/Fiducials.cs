/*
 * Creates the Fiducials and StagePositions tables with the same layout: a Guid primary key Id, a
 * Guid TileSetId, a foreign key to TileSets.Id with a cascade rule on delete or update, and five
 * double columns X, Y, Z, R and T that are nullable and default to 0. Up creates Fiducials first,
 * then StagePositions; neither step depends on the other.
 */
using System;
using System.Data;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202101150906)]    
    public class Fiducials : MreMigration
    {
        public override void Up()
        {
            CreateFiducials();
            CreateStagePositions();
        }

        private void CreateFiducials()
        {
            var table = MreCreate.MreTable("Fiducials");
            table.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
            table.WithColumn("TileSetId").AsGuid();
            // With the cascade rule, deleting or changing the referenced TileSets row carries
            // through to the rows that refer to it.
            table.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("X").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("Y").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("Z").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("R").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("T").AsDouble().Nullable().WithDefaultValue(0);
        }
        private void CreateStagePositions()
        {
            var table = MreCreate.MreTable("StagePositions");
            table.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
            table.WithColumn("TileSetId").AsGuid();
            table.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("X").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("Y").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("Z").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("R").AsDouble().Nullable().WithDefaultValue(0);
            table.WithColumn("T").AsDouble().Nullable().WithDefaultValue(0);
        }
    }
}
