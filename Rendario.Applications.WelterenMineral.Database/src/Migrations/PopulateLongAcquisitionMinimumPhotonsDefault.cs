/*
 * Adds a required Int16 LongAcquisitionMinimumPhotons column to Recipe. Every existing row takes
 * the default 10000, which fits under the Int16 maximum of 32767.
 */
using FluentMigrator;
using System;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202101211410)]
    public class PopulateLongAcquisitionMinimumPhotonsDefault : MreMigration
    {
        public override void Up()
        {
            Alter.Table("Recipe")
                .AddColumn("LongAcquisitionMinimumPhotons").AsInt16().NotNullable().WithDefaultValue(10000);
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
