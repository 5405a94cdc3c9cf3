/*
 * Seeds a "Background" entry through the classification chain and rebuilds three tables. Inside
 * one connection it looks up the Mineral Variety grouping level. It then inserts a Category, a
 * SolidSolution, a compositional range definition and a compositional range, each keyed by
 * Guid.Empty and each pointing at the one before by that same id. After that it drops and
 * recreates ParticleProperty, GrainProperty and ModalMinRecords without copying their rows.
 * FluentMigrator runs migrations in ascending version order, so this one runs after
 * ParticleFragmentBSE and replaces the binary Perimeter column added there with a string column.
 */
using FluentMigrator;
using System.Data;
using System;
using System.Drawing;
using Newtonsoft.Json;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
	[Migration(201908230722)]
	public class GrainAssociations : MreMigration
	{
		public override void Up()
		{
			Execute.WithConnection((c, t) => 
			{
				var groupingLevelmineralVarietyId = Guid.Empty;

				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;

					cmd.CommandText = "SELECT Id FROM GroupingLevel WHERE Name='Mineral Variety'";

					using (var r = cmd.ExecuteReader())
					{
						// If several rows match, the last one read wins.
						while (r.Read())
						{
							groupingLevelmineralVarietyId = r.GetGuid(0);
						}
					}
				}

				// The return only leaves the lambda: the inserts below are skipped, but the table
				// drops and recreations after WithConnection still run.
				if (groupingLevelmineralVarietyId == Guid.Empty)
				{
					//The database hasn't been setup properly for this to succeed.

					return;
				}

				//Add a new category within the Mineral Variety Classification Tree

				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;

					cmd.CommandText = "INSERT INTO Category(Id, Name, CategoryId, CategoryParent_Id, Level_Id) VALUES(@c1, @c2, @c3, @c4, @c5)";

					cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = Guid.Empty });
					cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = "Background" });
					// CategoryId is an empty string and no parent category is set, so the new
					// category hangs directly under the Mineral Variety level.
					cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.String) { Value = "" });
					cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.Guid) { Value = DBNull.Value });
					cmd.Parameters.Add(new SQLiteParameter("@c5", DbType.Guid) { Value = groupingLevelmineralVarietyId });

					cmd.ExecuteNonQuery();
				}

				//Add a new solid solution

				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;

					cmd.CommandText = "INSERT INTO SolidSolution(Id, Name, Category_Id, Series) VALUES(@c1, @c2, @c3, @c4)";

					cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = Guid.Empty });
					cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = "Background" });
					cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.Guid) { Value = Guid.Empty });
					cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.Boolean) { Value = false });

					cmd.ExecuteNonQuery();
				}

				//Add a new solid solution compositional range definition

				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;

					cmd.CommandText = "INSERT INTO SolidSolutionCompositionalRangeDefinition(Id, SolidSolutionId, RecipeId, VertexStore) VALUES(@c1, @c2, @c3, @c4)";

					cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = Guid.Empty });
					cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = Guid.Empty });
					cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.Guid) { Value = DBNull.Value });
					// No recipe and no vertex store, so the definition carries no geometry of its
					// own.
					cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.String) { Value = DBNull.Value });

					cmd.ExecuteNonQuery();
				}

				//Add a new compositional range to the database which is empty.

				var vertexStore = JsonConvert.SerializeObject(new Point[0]);

				// vertexStore is "[]", the JSON of an empty Point array, so RangeStore holds an
				// empty list rather than NULL.
				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;

					cmd.CommandText = "INSERT INTO SolidSolutionCompositionalRange(Id, SolidSolutionCompositionalRangeDefinitionId, Name, Colour, RangeStore, EntireRangeFlag, Impossible) VALUES(@c1, @c2, @c3, @c4, @c5, @c6, @c7)";

					cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = Guid.Empty });
					cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = Guid.Empty });
					cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.String) { Value = "Background" });
					// The colour is RGB 140,20,140, turned into text by the ToHexString extension.
					cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.String) { Value = Color.FromArgb(140, 20, 140).ToHexString() });
					cmd.Parameters.Add(new SQLiteParameter("@c5", DbType.String) { Value = vertexStore });
					cmd.Parameters.Add(new SQLiteParameter("@c6", DbType.Boolean) { Value = true });
					cmd.Parameters.Add(new SQLiteParameter("@c7", DbType.Boolean) { Value = false });

					cmd.ExecuteNonQuery();
				}

			});

			//Create the property table.

			Delete.Table("ParticleProperty");

			// ParticleProperty is dropped and recreated rather than altered, so any stored
			// property rows are lost, and Perimeter becomes a string column.
			var particleProperty = MreCreate.MreTable("ParticleProperty");
			particleProperty.WithColumn("Id").AsGuid().PrimaryKey();
			particleProperty.SQLiteForeignKey("fk_Particles", null, "Particles", "Id").OnDeleteOrUpdate(Rule.Cascade);
			particleProperty.WithColumn("PixelArea").AsDouble();
			particleProperty.WithColumn("GreensArea").AsDouble();
			particleProperty.WithColumn("Perimeter").AsString();
			particleProperty.WithColumn("PerimeterLength").AsDouble();

			Delete.Table("GrainProperty");

			var grainProperty = MreCreate.MreTable("GrainProperty");
			grainProperty.WithColumn("Id").AsGuid().PrimaryKey();
			// This link is declared with cascade, so deletes and updates of the referenced Grains
			// row carry through to these rows.
			grainProperty.SQLiteForeignKey("fk_Grains", null, "Grains", "Id").OnDeleteOrUpdate(Rule.Cascade);
			grainProperty.WithColumn("PixelArea").AsDouble();
			grainProperty.WithColumn("GreensArea").AsDouble();
			grainProperty.WithColumn("Perimeter").AsString();
			grainProperty.WithColumn("PerimeterLength").AsDouble();

			//Recreate the ModalMinRecords table.

			Delete.Table("ModalMinRecords");
			// The ModalMass view reads columns the new table no longer has (nothing uses it since
			// ReportingViews), so it goes with the old table.
			Execute.Sql("DROP VIEW IF EXISTS ModalMass");

			var modalMinRecords = MreCreate.MreTable("ModalMinRecords");
			modalMinRecords.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
			modalMinRecords.WithColumn("CompositionalRangeId").AsGuid();
			modalMinRecords.SQLiteForeignKey("fk_SolidSolutionCompositionalRange", null, "SolidSolutionCompositionalRange", "Id").OnDeleteOrUpdate(Rule.Cascade);
			modalMinRecords.WithColumn("PixelArea").AsDouble();
			modalMinRecords.WithColumn("GreensArea").AsDouble();
			modalMinRecords.WithColumn("TileSetId").AsGuid();
			modalMinRecords.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
			// The column is not nullable, so rows inserted without a BSE histogram get Guid.Empty
			// rather than NULL.
			modalMinRecords.WithColumn("BseHistogramId").AsGuid().NotNullable().WithDefaultValue(Guid.Empty);
			modalMinRecords.WithColumn("GrainId").AsGuid().Nullable();
			// Unlike the other two links, this one is declared with Rule.None, so deleting or
			// updating a Grains row is not cascaded to these records. GrainId may also stay NULL
			// for records tied to no grain.
			modalMinRecords.SQLiteForeignKey("fk_Grain", null, "Grains", "Id").OnDeleteOrUpdate(Rule.None);
		}
	}
}
