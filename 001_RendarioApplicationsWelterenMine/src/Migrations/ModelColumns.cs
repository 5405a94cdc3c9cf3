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
        public override void Up()
        {
            Alter.Table("Recipe").AddColumn("LongAcquisitionSpectralMatchThreshold").AsFloat().Nullable();
            Alter.Table("RuleSet").AddColumn("LongAcquisitionMinimumPhotons").AsInt32().Nullable();
            Alter.Table("SolidSolutionCompositionalRange").AddColumn("Impossible").AsBoolean().NotNullable().WithDefaultValue(false);
            Alter.Table("Grains").AddColumn("CompositionalRangeId").AsGuid().Nullable();
            Alter.Table("GrainProperty")
                .AddColumn("Weight").AsDouble().NotNullable().WithDefaultValue(0)
                .AddColumn("IsLongAcquisition").AsBoolean().NotNullable().WithDefaultValue(false);
            Alter.Table("ParticlesSeparationParametersEntry")
                .AddColumn("UpperThreshold").AsInt32().NotNullable().WithDefaultValue(0)
                .AddColumn("LowerThreshold").AsInt32().NotNullable().WithDefaultValue(0)
                .AddColumn("ExtraParams").AsString().Nullable();
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
