/*
 * Adds porosity and organics settings to Recipe and creates TileSetProperties, filled from the BSE
 * rows of TileSetResults. It then rebuilds TileSetResults without its old per-result columns and
 * recreates MineralAssociationRecords empty. The order matters: the seeding query reads
 * TileSetResults columns that the rebuild throws away. Down throws, so the migration cannot be
 * rolled back.
 */
using System;
using System.Data;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  [Migration(201605091355)]
  public class AddOrganicsDetails : MreMigration
  {
    public override void Up()
    {
      // Existing Recipe rows take these defaults, so the two colour columns can be non-nullable
      // without a separate data step.
      Alter.Table("Recipe")
        .AddColumn("OrganicsThreshold").AsInt32().Nullable().WithDefaultValue(25)
        .AddColumn("PorosityColour").AsString().NotNullable().WithDefaultValue("#FFFFFF")
          .AddColumn("OrganicsColour").AsString().NotNullable().WithDefaultValue("#FFFF00")
        .AddColumn("PorosityDensity").AsDouble().Nullable().WithDefaultValue(1)
        .AddColumn("OrganicsDensity").AsDouble().Nullable().WithDefaultValue(1)
        ;

      var tablePropertiesMigration = MreCreate.MreTable("TileSetProperties");
      tablePropertiesMigration.WithColumn("Id").AsGuid().PrimaryKey();
      tablePropertiesMigration.SQLiteForeignKey("fk_TileSetId", "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
      tablePropertiesMigration.WithColumn("PorosityThreshold").AsInt32().NotNullable();
      tablePropertiesMigration.WithColumn("PorosityColour").AsString().NotNullable();
      tablePropertiesMigration.WithColumn("PorosityProportion").AsFloat().Nullable();
      tablePropertiesMigration.WithColumn("PorosityDensity").AsDouble().NotNullable();
      tablePropertiesMigration.WithColumn("OrganicsThreshold").AsInt32().NotNullable();
      tablePropertiesMigration.WithColumn("OrganicsColour").AsString().NotNullable();
      tablePropertiesMigration.WithColumn("OrganicsProportion").AsFloat().Nullable();
      tablePropertiesMigration.WithColumn("OrganicsDensity").AsDouble().NotNullable();
      // The insert has no column list, so its nine values land by position on the nine columns
      // declared above, and reordering or adding a column breaks it. Id takes the tile set id, and
      // the organics threshold is copied from the porosity threshold. Both densities start at 1
      // and the organics proportion at NULL. If no descriptor is named BSE, the subquery yields
      // NULL, nothing matches and no rows are inserted.
      Execute.Sql(@"INSERT INTO TileSetProperties
                          SELECT tsr.TileSet_Id,
                                 tsr.PorosityThreshold,
                                 '#FFFFFF',
                                 tsr.Porosity,
                                 1,
                                 tsr.PorosityThreshold,
                                 '#FFFF00',
                                 NULL,
                                 1
                          FROM TileSetResults tsr
                          WHERE tsr.PropertyDescriptor_ID = (
                              SELECT Id FROM PropertyDescriptor
                              WHERE Name = 'BSE')");


      //migrate TileSetResults table, dropping PropertyDescriptor_Id non-null and Value, adding Mineral_Id refs
      var tileSetResultsMigration = MreCreate.MreTable("TileSetResults_New");
      tileSetResultsMigration.WithColumn("Id").AsGuid().NotNullable().PrimaryKey();
      tileSetResultsMigration.WithColumn("TileSet_Id").AsGuid().NotNullable();
      tileSetResultsMigration.SQLiteForeignKey("fk_TileSet_Id", "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
      tileSetResultsMigration.WithColumn("Histogram_Id").AsGuid().NotNullable();
      tileSetResultsMigration.SQLiteForeignKey("fk_Histogram_Id", "Histogram", "Id").OnDeleteOrUpdate(Rule.Cascade);
      tileSetResultsMigration.WithColumn("PropertyDescriptor_Id").AsGuid().Nullable();
      tileSetResultsMigration.SQLiteForeignKey("fk_PropertyDescriptor_Id", "PropertyDescriptor", "Id").OnDeleteOrUpdate(Rule.Cascade);
      tileSetResultsMigration.WithColumn("Mineral_Id").AsGuid().Nullable();
      tileSetResultsMigration.SQLiteForeignKey("fk_Mineral_Id", "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
      tileSetResultsMigration.WithColumn("AtomicNumber").AsInt32().Nullable();

      // Only the kept columns are copied, so the old table's other columns, including Porosity and
      // PorosityThreshold, are lost, while Ids keep their values.
      Execute.Sql(@"INSERT INTO TileSetResults_New(Id, TileSet_Id, Histogram_Id, PropertyDescriptor_Id, Mineral_Id, AtomicNumber)
                          SELECT Id, TileSet_Id, Histogram_Id, PropertyDescriptor_Id, Mineral_Id, AtomicNumber
                          FROM TileSetResults");
      // SQLite's ALTER TABLE cannot drop a column or relax NOT NULL. The table is therefore
      // rebuilt under a temporary name, and the old one is dropped before the rename to free its
      // name.
      Delete.Table("TileSetResults");
      Rename.Table("TileSetResults_New").To("TileSetResults");

      // Nothing is copied across, so every existing association record is discarded and the
      // recreated table starts empty.
      Delete.Table("MineralAssociationRecords");
      var mineralAssociationsMigration = MreCreate.MreTable("MineralAssociationRecords");
      mineralAssociationsMigration.WithColumn("Id").AsGuid().NotNullable().PrimaryKey();
      mineralAssociationsMigration.WithColumn("RegionOfInterestId").AsGuid().NotNullable();
      mineralAssociationsMigration.SQLiteForeignKey("fk_RegionOfInterestId", "RegionsOfInterest", "Id").OnDeleteOrUpdate(Rule.Cascade);
      mineralAssociationsMigration.WithColumn("Mineral1Id").AsGuid().Nullable();
      mineralAssociationsMigration.SQLiteForeignKey("fk_Mineral1Id", "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
      mineralAssociationsMigration.WithColumn("Mineral1Type").AsInt32().NotNullable();
      mineralAssociationsMigration.WithColumn("Mineral2Id").AsGuid().Nullable();
      mineralAssociationsMigration.SQLiteForeignKey("fk_Mineral2Id", "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
      mineralAssociationsMigration.WithColumn("Mineral2Type").AsInt32().NotNullable();
      mineralAssociationsMigration.WithColumn("AssociationTotal").AsDouble().NotNullable();
    }

    public override void Down()
    {
      throw new NotImplementedException();
    }
  }
}
