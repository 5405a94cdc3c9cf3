/*
 * Moves modal mineral results from per tile set to per region of interest. It creates
 * RegionsOfInterest tied to TileSets, drops and recreates ModalMinRecords keyed on region and
 * mineral, then rebuilds the ModalMass and ElementalAssay views on the new keys. ElementalAssay
 * reads ModalMass, so ModalMass is rebuilt first. Its version is above CreateModalMinTable's, so
 * FluentMigrator runs it after the table and views it replaces already exist.
 */
using System.Data;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509221554)]
    public class AddRegionOfInterest : MreMigration
    {
        public override void Up()
        {
            // Create new ROI table
            var roiTable = MreCreate.MreTable("RegionsOfInterest");
            roiTable.WithColumn("Id").AsGuid().PrimaryKey();
            roiTable.WithColumn("TileSetId").AsGuid().NotNullable();
            // With cascade, deleting or re-keying a tile set also removes or updates its regions.
            roiTable.SQLiteForeignKey("fk_TileSetId", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            roiTable.WithColumn("RoiNumber").AsInt32().NotNullable();
            roiTable.WithColumn("Name").AsString();
            roiTable.WithColumn("PositionX").AsInt32().NotNullable();
            roiTable.WithColumn("PositionY").AsInt32().NotNullable();
            roiTable.WithColumn("Width").AsInt32().NotNullable();
            roiTable.WithColumn("Height").AsInt32().NotNullable();
            roiTable.WithColumn("PixelsXrayed").AsInt32().Nullable();

            // Dropping the old tile-set keyed table discards its rows, and nothing is copied into
            // the new table.
            Delete.Table("ModalMinRecords");

            //Create the new ModalMinRecords table
            var modalMinTable = MreCreate.MreTable("ModalMinRecords");
            // RegionOfInterestId and MineralId are both marked primary key, giving one record per
            // mineral in each region.
            modalMinTable.WithColumn("RegionOfInterestId").AsGuid().PrimaryKey();
            modalMinTable.SQLiteForeignKey("fk_RegionOfInterestId", null, "RegionsOfInterest", "Id").OnDeleteOrUpdate(Rule.Cascade);
            modalMinTable.WithColumn("MineralId").AsGuid().PrimaryKey();
            modalMinTable.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
            modalMinTable.WithColumn("PixelConcentrationTotal").AsDouble().NotNullable()
                .WithColumn("HasDominantPixel").AsBoolean().Nullable();

            //Create the new ModalMass view which now takes the ROI into account
            Execute.Sql("DROP VIEW ModalMass");
            // Concentrations pairs each record with its mineral's Density. Total sums
            // concentration times density per region, and each row's share is its own product over
            // that total. For example, concentrations 30 and 10 with densities 2 and 4 give 60 and
            // 40, so the shares are 0.6 and 0.4. Minerals without a Density drop out. Total is
            // formed before the category join, so a mineral in two categories gives two rows but
            // is summed only once.
            Execute.Sql(@"CREATE VIEW ModalMass AS
                          WITH Concentrations(RegionOfInterestId, TileSetId, ROINumber, MineralId, PixelConcentration, Density)
                          AS (SELECT mmr.RegionOfInterestId, roi.TileSetId, roi.ROINumber, mmr.MineralId, mmr.PixelConcentrationTotal, mp.ValueDouble
                              FROM ModalMinRecords mmr
                              JOIN RegionsOfInterest roi on mmr.RegionOfInterestId = roi.Id
                              JOIN MineralProperty mp on mmr.MineralId = mp.Mineral_Id    
                              JOIN PropertyDescriptor pd on mp.PropertyDescriptor_Id = pd.Id
                              WHERE pd.Name = 'Density'),    
                          Total(RegionOfInterestId, Mass)    
                          AS (SELECT con2.RegionOfInterestId, sum(con2.PixelConcentration * con2.Density) as Mass
                               FROM Concentrations con2
                               GROUP BY con2.RegionOfInterestId)
                          SELECT con.RegionOfInterestId, con.tileSetId, con.RoiNumber, con.MineralId, cat.Name AS CategoryName, con.PixelConcentration * con.Density / total.Mass as MassProportion 
                          FROM Concentrations con
                          JOIN Mineral m on con.MineralId = m.Id
                          JOIN MineralCategories mc on m.Id = mc.Mineral_Id
                          JOIN Category cat on mc.Category_Id = cat.Id
                          JOIN Total as total ON con.RegionOfInterestId = total.RegionOfInterestId
                        ");

            //Chnage ElementalAssay to use new MassProportion and RegionOfInterestId
            Execute.Sql("DROP View ElementalAssay");
            // Each element's proportion is the sum over minerals of MassProportion times the
            // element's percentage, divided by 100. For example, 0.6 at 50% plus 0.4 at 25% gives
            // 0.4.
            Execute.Sql(@"CREATE VIEW ElementalAssay AS
                          SELECT mm.RegionOfInterestId, mm.TileSetId, mm.RoiNumber, mc.ElementSymbol, sum(mm.MassProportion * mc.Percentage) / 100 AS MassProportion
                          FROM ModalMass mm
                          JOIN MineralComponent mc on mc.Mineral_Id = mm.MineralId
                          GROUP BY mm.RegionOfInterestId, mm.TileSetId, mm.RoiNumber, mc.ElementSymbol
                        ");
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
