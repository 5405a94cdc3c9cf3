/*
 * Adds a required Int16 IsLongAcquisition column to MeasuredPoints, with a default of 0 so that
 * existing rows receive a value. The loop over a one-item array applies it to that single table.
 */
using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202012030903)]
    public class LongAcquisition2 : MreMigration
    {

        public override void Up()
        {            
            foreach (var table in new[] {"MeasuredPoints" })
            {              
                Alter.Table(table)
                    .AddColumn("IsLongAcquisition").AsInt16().NotNullable().WithDefaultValue(0);
            }
                                    
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
