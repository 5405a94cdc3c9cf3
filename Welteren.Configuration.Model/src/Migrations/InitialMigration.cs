/*
 * Creates the table that TernaryRuleSetAggregateRoot maps to: a Guid key and each rule set's JSON
 * text.
 */
namespace Welteren.Configuration.Model.Migrations
{
    using FluentMigrator;

    [Migration(201407231640)]
    public class InitialMigration : Migration
    {
        public override void Up()
        {
            Create.Table("TernaryRuleSet")
                .WithColumn("Id").AsGuid().PrimaryKey().NotNullable()
                .WithColumn("SerializedValue").AsString().NotNullable();
        }

        /// <summary>
        /// Down throws, so this migration cannot be rolled back.
        /// </summary>
        public override void Down()
        {
            throw new System.NotSupportedException();
        }
    }
}
