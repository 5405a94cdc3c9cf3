/*
 * Adds a required Guid MineralListId column to Classification; it cannot be rolled back.
 */
using FluentMigrator;
using System;

namespace Welteren.LithotypeModel.Migrations
{
    [Migration(201407021547)]
    public class AddMineralListIdToClassification : Migration
    {
        #region Overrides
        public override void Up()
        {
            // The column is not nullable, so the default given here is written into every row that
            // already exists.
            Alter.Table("Classification")
                .AddColumn("MineralListId")
                .AsGuid().NotNullable().WithDefaultValue(Guid.Empty);
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
