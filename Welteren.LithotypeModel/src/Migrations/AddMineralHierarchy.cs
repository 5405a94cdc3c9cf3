/*
 * Replaces the single Name column of Mineral with five text columns. It builds a new table, copies
 * each row with its Name put into every text column, then drops the old table and renames the new
 * one into its place. The step cannot be undone.
 */
using FluentMigrator;
using System;

namespace Welteren.LithotypeModel.Migrations
{
    [Migration(201407011058)]
    public class AddMineralHierarchy : Migration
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
                .WithColumn("MineralVariety").AsString().NotNullable()
                .WithColumn("SpectrumName").AsString().NotNullable();

            // The SELECT fills columns by position, so its order must follow the order in which
            // MineralTemp declares them.
            Execute.Sql(@"
                INSERT INTO MineralTemp
                SELECT Id, MineralListId, Name, Name, Name, Name, Name
                FROM Mineral
            ");

            // The old table must go before the rename, since the new table takes its name.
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
