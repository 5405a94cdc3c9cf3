using System.Data;
using System.Diagnostics.CodeAnalysis;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
 
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// Creates a table for the ruleset class which replaced reciperminerals
    /// Also adds a boolean to Minerals (for trace minerals currently only but generically named for now) and then drops the old recipeminerals table
    /// </summary>
    [Migration(201506181010)]
    public class AddRuleSet : MreMigration
    {
        public override void Down()
        {
            throw new System.NotImplementedException();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void Up()
        {
            // Each rule set ties one mineral to one recipe; deleting or re-keying either parent
            // removes its rule sets through the cascades.
            var table = MreCreate.MreTable("RuleSet");
            table.WithColumn("Id").AsGuid().NotNullable().PrimaryKey();
            // No default is given, so every insert must supply the trace flag explicitly.
            table.WithColumn("TraceMineral").AsBoolean().NotNullable();
            table.WithColumn("Recipe_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_Recipe", null, "Recipe", "Id").OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("Mineral_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
  
            // SQLite only allows adding a NOT NULL column with a non-null default, which also
            // gives existing minerals false.
            Alter
                .Table("Mineral")
                .AddColumn("TraceMineral")
                .AsBoolean().NotNullable().WithDefaultValue(false);

            // Dropped last, after its replacement exists; existing recipe mineral rows are not
            // carried into RuleSet.
            Delete
                .Table("RecipeMinerals");
        }
    }
}
