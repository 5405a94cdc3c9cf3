/*
 * Adds a required Int16 LongAcquisition column to both the Mineral and RuleSet tables. The default
 * of 0 gives existing rows a value, which SQLite needs when a non-null column is added to a table
 * that already has rows.
 */
using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202011021134)]
    public class LongAcquisition : MreMigration
    {

        public override void Up()
        {            
            foreach (var table in new[] { "Mineral", "RuleSet" })
            {              
                Alter.Table(table)
                    .AddColumn("LongAcquisition").AsInt16().NotNullable().WithDefaultValue(0);
            }
                                    
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
