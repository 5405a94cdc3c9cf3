/*
 * Rebuilds the particle-analysis schema in one forward-only step. Up drops and recreates
 * ModalMinRecords and RegionsOfInterest, which discards their rows, and adds the Grains, Particles
 * and ParticleFragments tables. Particles belong to a tile set, grains and fragments point at a
 * particle, and modal mineral records can point at a grain. Each of these three geometry tables
 * stores an integer bounding box as four RegionBounds columns, and grains and fragments also keep
 * a binary mask. Down throws, so this version cannot be rolled back.
 */
using System;
using System.Data;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The version number orders this migration before ParticleProperties (201805301200), which
    /// links to the Particles table created here.
    /// </summary>
    [Migration(201805211400)]
    public class ParticlesAndGrains : MreMigration
    {
        public override void Up()
        {
            // Dropping first loses all existing rows; the table is then rebuilt with the new
            // GrainId link.
            Delete.Table("ModalMinRecords");

            var modalMinRecords = MreCreate.MreTable("ModalMinRecords");
            modalMinRecords.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
            modalMinRecords.WithColumn("MineralId").AsGuid();
            modalMinRecords.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
            modalMinRecords.WithColumn("TileSetId").AsGuid();
            modalMinRecords.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            // The NOT NULL columns BseHistogramId and BrightestDominantPixel get defaults, so
            // inserts that omit them still succeed.
            modalMinRecords.WithColumn("PixelConcentrationTotal").AsDouble().NotNullable()
                .WithColumn("HasDominantPixel").AsBoolean().Nullable()
                .WithColumn("BseHistogramId").AsGuid().NotNullable().WithDefaultValue(Guid.Empty)
                .WithColumn("BrightestDominantPixel").AsDouble().NotNullable().WithDefaultValue(0);
            modalMinRecords.WithColumn("GrainId").AsGuid().Nullable();
            // Rule.None is used here instead of Cascade, so changing or deleting a grain is not
            // passed on to these records. GrainId may be null for records with no grain.
            modalMinRecords.SQLiteForeignKey("fk_Grain", null, "Grains", "Id").OnDeleteOrUpdate(Rule.None);

            var grains = MreCreate.MreTable("Grains");
            grains.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
            grains.WithColumn("ParticleId").AsGuid().Nullable();
            // No OnDeleteOrUpdate rule is set on the grain links, unlike the cascading TileSets
            // links.
            grains.SQLiteForeignKey("fk_Particles", null, "Particles", "Id");
            grains.WithColumn("SolidSolutionId").AsGuid().Nullable();
            grains.SQLiteForeignKey("fk_SolidSolution", null, "SolidSolution", "Id");
            grains.WithColumn("MineralId").AsGuid().Nullable();
            grains.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id");
            // Min and Max X/Y together give the grain's bounding box in integer coordinates; the
            // same four columns recur on Particles and ParticleFragments.
            grains.WithColumn("Mask").AsBinary().Nullable()
                .WithColumn("RegionBounds_MinX").AsInt32()
                .WithColumn("RegionBounds_MinY").AsInt32()
                .WithColumn("RegionBounds_MaxX").AsInt32()
                .WithColumn("RegionBounds_MaxY").AsInt32()
                ;

            var particles = MreCreate.MreTable("Particles");
            particles.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
            particles.WithColumn("TileSetId").AsGuid().NotNullable();
            particles.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            particles.WithColumn("RegionBounds_MinX").AsInt32()
                .WithColumn("RegionBounds_MinY").AsInt32()
                .WithColumn("RegionBounds_MaxX").AsInt32()
                .WithColumn("RegionBounds_MaxY").AsInt32()
                ;

            var ff = MreCreate.MreTable("ParticleFragments");
            ff.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
            ff.WithColumn("ParticleId").AsGuid().Nullable();
            ff.SQLiteForeignKey("fk_Particles", null, "Particles", "Id");
            ff.WithColumn("RegionBounds_MinX").AsInt32()
                .WithColumn("RegionBounds_MinY").AsInt32()
                .WithColumn("RegionBounds_MaxX").AsInt32()
                .WithColumn("RegionBounds_MaxY").AsInt32()
                .WithColumn("Mask").AsBinary();

            // Also dropped and recreated, so existing regions of interest are lost.
            Delete.Table("RegionsOfInterest");
            var regionsOfInterest = MreCreate.MreTable("RegionsOfInterest");
            regionsOfInterest.WithColumn("Id").AsGuid().PrimaryKey();
            regionsOfInterest.WithColumn("TileSetId").AsGuid().NotNullable();
            regionsOfInterest.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            regionsOfInterest.WithColumn("RoiNumber").AsInt32().NotNullable()
                .WithColumn("Name").AsString()
                .WithColumn("PositionX").AsInt32().NotNullable()
                .WithColumn("PositionY").AsInt32().NotNullable()
                .WithColumn("Width").AsInt32().NotNullable()
                .WithColumn("Height").AsInt32().NotNullable()
                .WithColumn("PixelsXrayed").AsInt32().Nullable()
                ;
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
