/*
 * Creates the ModalMinRoiRecords table. Each row holds a required PixelArea and is keyed on Id
 * together with RegionOfInterestId. It also has CompositionalRangeId and TileSetId columns. Each
 * of these columns is followed by a SQLiteForeignKey call with a cascading delete and update rule,
 * naming the table and Id column it points to.
 */
using FluentMigrator;
using System;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202005221013)]
    public class AddRoiModalMineralRecord : MreMigration
    {
        private const string ModalMinRoiRecordTable = "ModalMinRoiRecords";
        private const string TileSetsTable = "TileSets";
        private const string SolidSolutionCompositionalRangeTable = "SolidSolutionCompositionalRange";
        private const string RegionsOfInterestTable = "RegionsOfInterest";

        public override void Up()
        {
            var createModalMineralRecord = MreCreate.MreTable(ModalMinRoiRecordTable);
            createModalMineralRecord.WithColumn("Id").AsGuid().PrimaryKey().NotNullable();
            // Marking a second column PrimaryKey makes the key the pair of columns, so the same Id
            // may appear again under a different RegionOfInterestId.
            createModalMineralRecord.WithColumn("RegionOfInterestId").AsGuid().PrimaryKey();
            createModalMineralRecord.SQLiteForeignKey($"fk_RegionOfInterestId", RegionsOfInterestTable, "Id").OnDeleteOrUpdate(System.Data.Rule.Cascade);

            createModalMineralRecord.WithColumn("CompositionalRangeId").AsGuid();
            createModalMineralRecord.SQLiteForeignKey($"fk_SolidSolutionCompositionalRange", SolidSolutionCompositionalRangeTable, "Id").OnDeleteOrUpdate(System.Data.Rule.Cascade);           

            createModalMineralRecord.WithColumn("TileSetId").AsGuid();
            createModalMineralRecord.SQLiteForeignKey($"fk_TileSets", TileSetsTable, "Id").OnDeleteOrUpdate(System.Data.Rule.Cascade);
                   
            // PixelArea is the only column apart from Id that is declared NotNullable.
            createModalMineralRecord.WithColumn("PixelArea").AsDouble().NotNullable();
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
