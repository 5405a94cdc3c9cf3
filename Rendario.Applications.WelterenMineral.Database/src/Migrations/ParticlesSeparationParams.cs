/*
 * Adds a table that holds one set of particle separation settings per row. Each row is tied to a
 * tile set and is deleted or re-keyed with it through the cascading foreign key. The columns split
 * into watershed settings and image pre-processing settings, as the inline comments mark them.
 * Rollback is unsupported.
 */
using FluentMigrator;
using System;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202002171411)]
    public class ParticlesSeparationParams : MreMigration
    {
        public override void Up()
        {
            // TileSet_Id is required, so every parameter row must name a tile set.
            MreCreate.MreTable("ParticlesSeparationParametersEntry")
                .WithColumn("Id").AsGuid().PrimaryKey()
                .WithColumn("TileSet_Id").AsGuid().NotNullable()
                .SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id")
                .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                //watershed
                .WithColumn("Threshold").AsInt32()
                .WithColumn("MinimumParticleSizePixel").AsDouble()
                //pre-processing
                .WithColumn("HMinima").AsInt32()
                .WithColumn("DistanceTransformationNormMin").AsInt32()
                .WithColumn("DistanceTransformationNormMax").AsInt32()
                .WithColumn("DetailEnhanceSigmaS").AsFloat()
                .WithColumn("DetailEnhanceSigmaR").AsFloat()
                .WithColumn("EdgePreserveSigmaS").AsFloat()
                .WithColumn("EdgePreserveSigmaR").AsFloat()
                .WithColumn("ScaleAbsScale").AsDouble()
                .WithColumn("ScaleAbsShift").AsDouble();
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
