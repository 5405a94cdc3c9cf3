/*
 * Adds three non-null settings columns to Recipe. Existing rows receive the defaults: 3 minerals
 * per pixel, a minimum mineral concentration of 10, and global mineral list reduction switched on.
 */
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [FluentMigrator.Migration(201508121759)]
    public class RecipeSettings : MreMigration
    {
        public override void Up()
        {
            // SQLite needs these defaults to add NOT NULL columns to a table that may already hold
            // rows.
            Alter.Table("Recipe")
                .AddColumn("MineralsPerPixel")
                .AsInt32()
                .NotNullable()
                .WithDefaultValue(3)
                .AddColumn("MinimumMineralConcentration")
                .AsFloat()
                .NotNullable()
                .WithDefaultValue(10f)
                .AddColumn("GlobalMineralListReduction")
                .AsBoolean()
                .NotNullable()
                .WithDefaultValue(true);
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
