/*
 * Adds nullable BSE, Perimeter and PerimeterLength columns and leaves existing rows at NULL. It
 * also rebuilds PixelClassificationSpatialLookup with a three-column primary key, dropping the
 * table first, so its rows are lost.
 */
using FluentMigrator;
using System;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
	[Migration(201908011700)]
	public class ParticleFragmentBSE : MreMigration
	{
		public override void Up()
		{
			//Add the BSE column to the ParticleFragments table.
			Alter.Table("ParticleFragments")
				.AddColumn("BSE").AsBinary().SetExistingRowsTo(null);

			//Add perimeter
			Alter.Table("ParticleProperty")
				.AddColumn("Perimeter").AsBinary().SetExistingRowsTo(null)
				.AddColumn("PerimeterLength").AsDouble().SetExistingRowsTo(null);

			// GrainProperty gets the same two columns as ParticleProperty.
			Alter.Table("GrainProperty")
				.AddColumn("Perimeter").AsBinary().SetExistingRowsTo(null)
				.AddColumn("PerimeterLength").AsDouble().SetExistingRowsTo(null);

			//We need to change the primary keys on the pixel classification table.

			Delete.Table("PixelClassificationSpatialLookup");

			// The key is the combination of tile set and global X/Y position, so each pixel
			// position holds one row per tile set.
			MreCreate.MreTable("PixelClassificationSpatialLookup")
				.WithColumn("TileSetId").AsGuid().NotNullable().PrimaryKey()
				.WithColumn("GlobalPositionX").AsInt32().Nullable().PrimaryKey()
				.WithColumn("GlobalPositionY").AsInt32().Nullable().PrimaryKey()
				.WithColumn("MeasuredPoint_Id").AsGuid();

			Create.Index().OnTable("PixelClassificationSpatialLookup")
				.OnColumn("TileSetId").Ascending()
				.OnColumn("GlobalPositionX").Ascending()
				.OnColumn("GlobalPositionY").Ascending();
		}
	}
}
