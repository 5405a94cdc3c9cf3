/*
 * Creates the MineralAssociationRecords table, where each row ties one region of interest to one
 * or two minerals and stores an AssociationTotal and a Mineral2Type. The table is declared through
 * the MreCreate builder, with SQLite foreign keys on the region and mineral columns.
 */
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System;

    using FluentMigrator;

    [Migration(201511100942L)]
    public class AddAssociationTable : MreMigration
    {
        public override void Up()
        {
            // All three foreign keys cascade on delete or update, so deleting a region of interest
            // or a Mineral row also deletes its association rows. Mineral2Id is the only nullable
            // reference, which lets a record name just one mineral. The null argument in each
            // SQLiteForeignKey call is the foreign table name, as the inline comments mark.
            this.MreCreate.MreTable("MineralAssociationRecords")
                    .WithColumn("Id")
                        .AsGuid()
                        .PrimaryKey()
                    .WithColumn("RegionOfInterestId")
                        .AsGuid()
                        .NotNullable()
                        .SQLiteForeignKey(
                            "fk_RegionOfInterestId",
                            null,                    // ForeignTableName
                            "RegionsOfInterest",    // PrimaryTableName
                            "Id")                    // PrimaryTableColumn 
                        .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                    .WithColumn("Mineral1Id")
                        .AsGuid()
                        .NotNullable()
                        .SQLiteForeignKey("fk_Mineral1", null, "Mineral", "Id")
                        .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                    .WithColumn("Mineral2Id")
                        .AsGuid()
                        .Nullable()
                        .SQLiteForeignKey("fk_Mineral2", null, "Mineral", "Id")
                        .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                    .WithColumn("AssociationTotal")
                        .AsDouble()
                        .NotNullable()
                    .WithColumn("Mineral2Type")
                        .AsInt32()
                        .NotNullable();
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
