/*
 * Adds the columns and tables the entity model reads to a database that lacks them, all in one Up
 * on the runner's transaction. Most new columns are nullable, so existing rows read them as null.
 * The few NOT NULL columns get defaults, and SQLite fills those in for existing rows. The three
 * new tables use plain Create.Table with no foreign keys.
 */
using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// Adds the columns the entity model (017) maps and no shipped migration creates, so a database
    /// migrated to the latest version can be read through XRayDbContext.
    /// </summary>
    [Migration(202102091200)]
    public class ModelColumns : MreMigration
    {
        /// <summary>
        /// Up is overridden without calling the base, so nothing is registered for work outside the
        /// transaction.
        /// </summary>
        public override void Up()
        {
            Alter.Table("Recipe").AddColumn("LongAcquisitionSpectralMatchThreshold").AsFloat().Nullable();
            Alter.Table("RuleSet").AddColumn("LongAcquisitionMinimumPhotons").AsInt32().Nullable();
            Alter.Table("Grains").AddColumn("CompositionalRangeId").AsGuid().Nullable();
            // SQLite rejects an added NOT NULL column that has no default, so existing grain rows
            // get Weight 0 and IsLongAcquisition false.
            Alter.Table("GrainProperty")
                .AddColumn("Weight").AsDouble().NotNullable().WithDefaultValue(0)
                .AddColumn("IsLongAcquisition").AsBoolean().NotNullable().WithDefaultValue(false);
            // Existing separation entries read both thresholds as 0 and ExtraParams as null until
            // they are written again.
            Alter.Table("ParticlesSeparationParametersEntry")
                .AddColumn("UpperThreshold").AsInt32().NotNullable().WithDefaultValue(0)
                .AddColumn("LowerThreshold").AsInt32().NotNullable().WithDefaultValue(0)
                .AddColumn("ExtraParams").AsString().Nullable();
            // The size and position measures the property calculator stores.
            Alter.Table("ParticleProperty")
                .AddColumn("ConvexHull").AsString().Nullable()
                .AddColumn("StageCentroidX").AsDouble().Nullable()
                .AddColumn("StageCentroidY").AsDouble().Nullable()
                .AddColumn("MaximumInscribedCircleDiameterMicrons").AsDouble().Nullable();
            Alter.Table("GrainProperty")
                .AddColumn("StageCentroidX").AsDouble().Nullable()
                .AddColumn("StageCentroidY").AsDouble().Nullable()
                .AddColumn("MaximumInscribedCircleDiameterMicrons").AsDouble().Nullable()
                .AddColumn("MaximumInscribedCircleStageX").AsDouble().Nullable()
                .AddColumn("MaximumInscribedCircleStageY").AsDouble().Nullable()
                .AddColumn("EquivalentCircleDiameterMicrons").AsDouble().Nullable()
                .AddColumn("EquivalentEllipseSizeMicrons").AsDouble().Nullable()
                .AddColumn("LongAxisMicrons").AsDouble().Nullable();
            // These are left nullable, so tile sets measured before this migration have no tile
            // height, modified time or edge setting.
            Alter.Table("TileSets")
                .AddColumn("TileHeightPixels").AsInt32().Nullable()
                .AddColumn("LastModified").AsDateTime().Nullable()
                .AddColumn("SkipEdgeParticles").AsBoolean().Nullable();
            // MeasurementDuration has only its own Id as key, and a null duration is allowed.
            Create.Table("MeasurementDuration")
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("AcquisitionDurationSeconds").AsDouble().Nullable();
            // The results tables the classification writes and the reports read.
            Create.Table("SumSpectrumMetadata")
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("CompositionalRangeId").AsGuid().NotNullable()
                .WithColumn("TileSet_Id").AsGuid().NotNullable()
                .WithColumn("Spectrum").AsBinary().Nullable()
                .WithColumn("TotalCounts").AsInt64().NotNullable()
                .WithColumn("Density").AsDouble().NotNullable();
            // Every column of ParticleCompositionProperty is required, so an insert must supply
            // area, density and weight.
            Create.Table("ParticleCompositionProperty")
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("PixelArea").AsDouble().NotNullable()
                .WithColumn("Density").AsDouble().NotNullable()
                .WithColumn("Weight").AsDouble().NotNullable();
        }

        /// <summary>
        /// Down refuses instead of dropping anything, so the added columns and tables stay once
        /// applied.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
