/*
 * Adds a nullable string CornerStagePosition column to the existing StagePositions table; existing
 * rows get NULL, so no values have to be supplied.
 */
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202102091135)]    
    public class StagePositionsUpdateMigration : MreMigration
    {
        public override void Up()
        {
            Alter.Table("StagePositions").AddColumn("CornerStagePosition").AsString().Nullable();
        }
    }
}
