/*
 * Adds a double ESD column to both GrainProperty and ParticleProperty, and fills every existing
 * row with 0 so the new column holds no nulls.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201910230922)]
    public class ESD : MreMigration
    {
        public override void Up()
        {
            this.Alter.Table("GrainProperty").AddColumn("ESD").AsDouble().SetExistingRowsTo(0);
            this.Alter.Table("ParticleProperty").AddColumn("ESD").AsDouble().SetExistingRowsTo(0);
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
