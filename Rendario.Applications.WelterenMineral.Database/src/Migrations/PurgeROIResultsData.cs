/*
 * Deletes modal mineral records for every region of interest not named 'Measurement'. Regions
 * whose Name is NULL fail the <> test and keep their records. Down throws.
 */
using System;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;


namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201603111245)]
    public class PurgeROIResultsData : MreMigration
    {
        public override void Up()
        {
            Execute.Sql("DELETE FROM ModalMinRecords WHERE [RegionOfInterestId] IN (SELECT id FROM RegionsOfInterest WHERE Name <> 'Measurement')");
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
