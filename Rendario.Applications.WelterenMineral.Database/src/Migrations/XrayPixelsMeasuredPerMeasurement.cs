/*
 * Adds a non-nullable PixelsXrayed count to TileSets. Existing tile sets get -1, because a NOT
 * NULL column needs a default when it is added.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509141614)]
    public class XrayPixelsMeasuredPerMeasurement : MreMigration
    {
        public override void Up()
        {
            Alter.Table("TileSets").AddColumn("PixelsXrayed").AsInt32().NotNullable().WithDefaultValue(-1);
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
