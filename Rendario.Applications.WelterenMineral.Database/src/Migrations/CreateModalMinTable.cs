/*
 * Creates ModalMinRecords, which holds one pixel concentration total per tile set and mineral,
 * plus two views over it. ModalMass turns concentrations into density-weighted mass fractions per
 * tile set, and ElementalAssay turns those into element fractions. ElementalAssay selects from
 * ModalMass, so the views must be created in this order.
 */
using System.Data;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509171003)]
    public class CreateModalMinTable : MreMigration
    {
        public override void Up()
        {
            // Create new table
            var mre = MreCreate.MreTable("ModalMinRecords");
            // TilesetId and MineralId are both marked primary key, so the pair identifies a
            // record. The cascades tie each record to its tile set and mineral.
            mre.WithColumn("TilesetId").AsGuid().PrimaryKey();
            mre.SQLiteForeignKey("fk_TileSets", null, "TileSets", "Id").OnDeleteOrUpdate(Rule.Cascade);
            mre.WithColumn("MineralId").AsGuid().PrimaryKey();
            mre.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
            mre.WithColumn("PixelConcentrationTotal").AsDouble().NotNullable()
                .WithColumn("HasDominantPixel").AsBoolean().NotNullable();

            // Create Modal Content view 
            Execute.Sql(@"CREATE VIEW ModalMass AS
SELECT mmr.[TilesetId] as TilesetId, c.Name as CategoryName, m.Id as MineralId, mmr.PixelConcentrationTotal * mp.ValueDouble / Subquery.Mass as MassPercent
from category c
inner join mineralcategories mc on mc.[Category_Id] = c.Id
inner join mineral m on m.[Id] = mc.[Mineral_Id]
inner join modalminrecords mmr on mmr.[MineralId] = m.[Id]
inner join mineralproperty mp on mp.Mineral_Id = m.Id
inner join PropertyDescriptor pd on pd.[Id] = mp.[PropertyDescriptor_Id]
inner join (select TilesetId, sum(mmr2.PixelConcentrationTotal * mp2.ValueDouble) as Mass 
            from category c2
            inner join mineralcategories mc2 on mc2.[Category_Id] = c2.Id
            inner join mineral m2 on m2.[Id] = mc2.[Mineral_Id]
            inner join modalminrecords mmr2 on mmr2.[MineralId] = m2.[Id]
            inner join mineralproperty mp2 on mp2.Mineral_Id = m2.Id
            inner join PropertyDescriptor pd2 on pd2.[Id] = mp2.[PropertyDescriptor_Id]
            where pd2.Name = 'Density'
            group by mmr2.TilesetId) as Subquery on Subquery.TilesetId = mmr.TilesetId
where pd.Name = 'Density';

");



            // Sums MassPercent times the element percentage, divided by 100, for each tile set and
            // element.
            Execute.Sql(@"CREATE VIEW ElementalAssay AS
select mm.TilesetId as TilesetId, ElementSymbol, sum(mm.MassPercent * mcom.Percentage) / 100 AS MassPercent from ModalMass mm
inner join mineralcomponent mcom on mcom.[Mineral_Id] = mm.[MineralId]
group by mm.TilesetId, ElementSymbol");
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
