/*
 * Swaps the stored rule sets for two built-in ones, Carbonates and Mudrock, read as JSON strings
 * from embedded resources under fixed ids.
 */
namespace Welteren.Configuration.Model.Migrations
{
    using System;

    using FluentMigrator;

    [Migration(201409160922)]
    public class ReplaceDefaultRuleSetsToRemoveRedundantConstraints : Migration
    {
        public override void Up()
        {
            // Every row is deleted, so any rule set stored before this migration is removed.
            Delete.FromTable("TernaryRuleSet").InSchema("dbo").AllRows();
            // AggregateRoot's SerializedValue setter later reads this resource text back, so it
            // has to deserialize as a TernaryRuleSet.
            Insert.IntoTable("TernaryRuleSet").InSchema("dbo")
                .Row(new
                         {
                             Id = "c7a479ab-596b-42fc-b84a-2db52b0ae4ac",
                             SerializedValue = _201409160922_DefaultRuleSets.Carbonates
                         });
            Insert.IntoTable("TernaryRuleSet").InSchema("dbo")
                .Row(new
                         {
                             Id = "4d473421-c5ac-4a27-827b-192ece29e5be",
                             SerializedValue = _201409160922_DefaultRuleSets.Mudrock
                         });
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
