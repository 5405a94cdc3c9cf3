using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The measurement database as the classification reads and writes it: which particle each measured point lies in,
    /// the reclassify actions requested for a tile set, the porosity found in particle fragments, the measured point
    /// masks under their newer column name, the grains' long-count element quantification and the measurement's size in pixels.
    /// </summary>
    [Migration(202103011200)]
    public class MeasuredPointParticleLookupAndReclassifyActions : MreMigration
    {
        /// <summary>
        /// The stitched image size, from the tile set's total extent in microns over its pixel spacing (as MapsMeasurementData computes it).
        /// </summary>
        private const string CreateMeasurementSizeViewSql = @"CREATE VIEW MeasurementSizeView AS
SELECT Id AS TileSetId,
	CAST(ROUND(IFNULL(TotalHorizontalMicrons, 0) / PixelSizeMicrons) AS INTEGER) AS WidthPixels,
	CAST(ROUND(IFNULL(TotalVerticalMicrons, 0) / PixelSizeMicrons) AS INTEGER) AS HeightPixels
FROM TileSets";

        public override void Up()
        {
            // A measured point with no particle (background, or a tile outside the stitch layout) has a null particle.
            MreCreate.MreTable("MeasuredPointParticleLookup")
                .WithColumn("MeasuredPoint_Id").AsGuid().PrimaryKey()
                .WithColumn("Particle_Id").AsGuid().Nullable();

            MreCreate.MreTable("RequestedReclassifyActions")
                .WithColumn("TileSetId").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("Action").AsInt32().NotNullable().PrimaryKey()
                .WithColumn("Parameter").AsString().Nullable();

            MreCreate.MreTable("ParticleFragmentPorosity")
                .WithColumn("ParticleFragment_Id").AsGuid().PrimaryKey()
                .WithColumn("Mask").AsBinary().Nullable();

            MreCreate.MreTable("GrainElementQuant")
                .WithColumn("GrainId").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("AtomicNumber").AsInt32().NotNullable().PrimaryKey()
                .WithColumn("WeightPercent").AsDouble().NotNullable();

            Alter.Table("TileSets")
                .AddColumn("PorosityThreshold").AsInt32().Nullable()
                .AddColumn("ElementalQuantificationParams").AsString().Nullable();

            // The masks keep their encoding; existing ones are copied across.
            Alter.Table("MeasuredPoints")
                .AddColumn("RepresentedRegionMaskBitfieldLZ4").AsBinary().Nullable();
            Execute.Sql("UPDATE MeasuredPoints SET RepresentedRegionMaskBitfieldLZ4 = RepresentedRegionMask");

            Execute.Sql(CreateMeasurementSizeViewSql);
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
