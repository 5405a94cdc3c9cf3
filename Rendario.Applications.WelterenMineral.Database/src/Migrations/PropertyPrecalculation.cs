/*
 * Creates a table that holds liberation weight and liberation perimeter values for each particle
 * and compositional range pair.
 */
using FluentMigrator;
using System.Data;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
	[Migration(201907221700)]
	public class PropertyPrecalculation : MreMigration
	{
		public override void Up()
		{
			var table = MreCreate.MreTable("ParticlePropertyPrecalculations");
			table.WithColumn("Id").AsGuid().PrimaryKey();
			table.WithColumn("ParticleId").AsGuid().NotNullable();
			// Both links are declared with cascade, so these precalculated rows follow deletes and
			// updates of the particle or range they reference.
			table.SQLiteForeignKey("fk_Particles", null, "Particles", "Id").OnDeleteOrUpdate(Rule.Cascade);
			table.WithColumn("CompositionalRangeId").AsGuid().NotNullable();
			table.SQLiteForeignKey("fk_SolidSolutionCompositionalRange", null, "SolidSolutionCompositionalRange", "Id").OnDeleteOrUpdate(Rule.Cascade);
			table.WithColumn("LiberationWeight").AsDouble();
			table.WithColumn("LiberationPerimeter").AsDouble();
		}
	}
}
