/*
 * Replaces every stored rule set with three built-in ones whose JSON comes from embedded
 * resources. It reuses the Carbonates and Mudrock ids from the earlier replacement migration and
 * adds a third id for Shale.
 */
namespace Welteren.Configuration.Model.Migrations
{
    using System;
    using FluentMigrator;

    [Migration(201410291515)]
    public class AddShaleRenameQuartz : Migration
    {
        public override void Up()
        {
            // All rows are cleared first, including any rule sets added since, so the fixed-id
            // inserts cannot collide on the key.
            Delete.FromTable("TernaryRuleSet").InSchema("dbo").AllRows();
            Insert.IntoTable("TernaryRuleSet").InSchema("dbo")
                .Row(new
                         {
                             Id = "c7a479ab-596b-42fc-b84a-2db52b0ae4ac",
                             SerializedValue = _201410291515_AddShaleRenameQuartz.Carbonates
                         });
            Insert.IntoTable("TernaryRuleSet").InSchema("dbo")
                .Row(new
                         {
                             Id = "4d473421-c5ac-4a27-827b-192ece29e5be",
                             SerializedValue = _201410291515_AddShaleRenameQuartz.Mudrock
                         });
            Insert.IntoTable("TernaryRuleSet").InSchema("dbo")
                .Row(new
                         {
                             Id = "d1e8a5df-61b4-4249-93be-110203cad80f",
                             SerializedValue = _201410291515_AddShaleRenameQuartz.Shale
                         });
        }

        /// <summary>
        /// Rollback is not supported, and running Down throws.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
