/*
 * Adds a nullable string Name column to the existing Fiducials table; existing rows get NULL, so
 * no values have to be supplied.
 */
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202102091131)]    
    public class FiducialsUpdateMigration : MreMigration
    {
        public override void Up()
        {
            Alter.Table("Fiducials").AddColumn("Name").AsString().Nullable();
        }
    }
}
