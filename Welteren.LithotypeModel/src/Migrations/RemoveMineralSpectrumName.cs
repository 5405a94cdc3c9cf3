/*
 * Removes SpectrumName from Mineral by rebuilding the table without it. It creates a copy table
 * with the other six columns, copies every row across, drops the old table and renames the copy to
 * Mineral. The migration cannot be rolled back.
 */
using FluentMigrator;
using System;

namespace Welteren.LithotypeModel.Migrations
{
    [Migration(201507061000)]
    public class RemoveMineralSpectrumName : Migration
    {
        #region Overrides
        public override void Up()
        {
            Create.Table("MineralTemp")
                .WithColumn("Id").AsGuid().PrimaryKey()
                .WithColumn("MineralListId").AsGuid().NotNullable()
                .WithColumn("Class").AsString().NotNullable()
                .WithColumn("Group").AsString().NotNullable()
                .WithColumn("MineralName").AsString().NotNullable()
                .WithColumn("MineralVariety").AsString().NotNullable();

            Execute.Sql(@"
                INSERT INTO MineralTemp
                SELECT Id, MineralListId, Class, ""Group"", MineralName, MineralVariety
                FROM Mineral
            ");

            Delete.Table("Mineral");
            Rename.Table("MineralTemp").To("Mineral");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
