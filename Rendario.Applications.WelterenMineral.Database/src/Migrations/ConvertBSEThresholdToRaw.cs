/*
 * Rescales background BSE thresholds for stitched tilesets from 0–100 to 0–255; for example 50
 * gives 50*255/100, which is 127 under integer arithmetic.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201610041133)]
    public class ConvertBSEThresholdToRaw : MreMigration
    {
        public override void Up()
        {
            Execute.Sql(
                "UPDATE Tilesets SET BackgroundBseThreshold = (BackgroundBseThreshold * 255 / 100) where StitchInformation NOT NULL");
        }

        public override void Down()
        {
            throw new System.NotSupportedException();
        }
    }
}
