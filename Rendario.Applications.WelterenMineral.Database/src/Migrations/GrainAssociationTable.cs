/*
 * Creates the GrainAssociations table, which links one grain in Grains to another and records an
 * AssociationLength for the pair.
 */
using FluentMigrator;
using System.Data;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201909110722)]
    public class GrainAssociationTable : MreMigration
    {
        public override void Up()
        {
            var table = MreCreate.MreTable("GrainAssociations");
            table.WithColumn("Id").AsGuid().PrimaryKey();
            table.WithColumn("GrainId").AsGuid();
            // Both foreign keys point at Grains.Id with cascade, so deleting or re-keying a grain
            // removes or updates every association row that names it on either side.
            table.SQLiteForeignKey("fk_Grains", null, "Grains", "Id")
                .OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("AssociatedGrainId").AsGuid();
            table.SQLiteForeignKey("fk_AssociatedGrains", null, "Grains", "Id")
                .OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("AssociationLength").AsDouble();
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
