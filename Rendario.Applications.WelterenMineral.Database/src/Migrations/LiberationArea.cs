/*
 * Drops ParticlePropertyPrecalculations and creates ParticleMineralProperty, which holds
 * liberation area and perimeter values per particle and compositional range, keyed to Particles
 * and SolidSolutionCompositionalRange.
 */
using FluentMigrator;
using System.Data;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201909050722)]
    public class LiberationArea : MreMigration
    {
        public override void Up()
        {
            // The old table is dropped before the new one is created, and none of its rows are
            // carried over.
            Delete.Table("ParticlePropertyPrecalculations");

            var table = MreCreate.MreTable("ParticleMineralProperty");
            table.WithColumn("Id").AsGuid().PrimaryKey();
            table.WithColumn("ParticleId").AsGuid().PrimaryKey();
            // Cascade removes these rows when their particle or compositional range is deleted, so
            // they never outlive either parent.
            table.SQLiteForeignKey("fk_Particles", null, "Particles", "Id")
                .OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("CompositionalRangeId").AsGuid();
            table.SQLiteForeignKey("fk_SolidSolutionCompositionalRange", null, "SolidSolutionCompositionalRange", "Id")
                .OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("LiberationArea").AsDouble();
            table.WithColumn("LiberationAreaCumulative").AsString();
            table.WithColumn("LiberationPerimeter").AsDouble();
            table.WithColumn("LiberationPerimeterCumulative").AsDouble();
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
