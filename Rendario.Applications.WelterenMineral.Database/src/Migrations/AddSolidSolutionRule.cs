using System.Data;
using System.Diagnostics.CodeAnalysis;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
 
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// Creates a join table between RuleSet and SolidSolution as well as a boolean value in RuleSet to flag that we're overriding the solid solution rule at this time
    /// </summary>
    [Migration(201506241441)]
    public class AddSolidSolutionRule : MreMigration
    {
        public override void Down()
        {
            throw new System.NotImplementedException();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void Up()
        {
            // Join table linking rule sets to solid solutions; a row disappears when either side
            // is deleted or its Id changes.
            var table = MreCreate.MreTable("RuleSetSolidSolutions");
            table.WithColumn("RuleSet_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_RuleSet", null, "RuleSet", "Id").OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("SolidSolution_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_SolidSolution", null, "SolidSolution", "Id").OnDeleteOrUpdate(Rule.Cascade);

            // The default false both satisfies SQLite's rule for adding NOT NULL columns and marks
            // existing rule sets as not overriding.
            Alter
                .Table("RuleSet")
                .AddColumn("SolidSolutionOverriden")
                .AsBoolean()
                .NotNullable()
                .WithDefaultValue(false);
        }
    }
}
