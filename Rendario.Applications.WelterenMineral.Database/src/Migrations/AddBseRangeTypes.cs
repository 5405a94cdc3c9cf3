/*
 * Adds two required integer range-type columns to both Recipe and TileSetProperties, with defaults
 * 2 and 3 filling existing rows; Down throws, so the migration cannot be rolled back.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201610251456)]
    public class AddBseRangeTypes : MreMigration
    {
        public override void Up()
        {
            // A non-null column added to a table that already has rows needs a default so those
            // rows can be given a value.
            Alter.Table("Recipe")
                .AddColumn("Range1Type").AsInt32().NotNullable().WithDefaultValue(2)
                .AddColumn("Range2Type").AsInt32().NotNullable().WithDefaultValue(3);
            Alter.Table("TileSetProperties")
                .AddColumn("Range1Type").AsInt32().NotNullable().WithDefaultValue(2)
                .AddColumn("Range2Type").AsInt32().NotNullable().WithDefaultValue(3);
        }

        public override void Down()
        {
            throw new System.NotSupportedException();
        }
    }
}
