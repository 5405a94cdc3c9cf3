/*
 * Creates the RuleSetElementalVariations junction table. Each row's ElementalVariation_Id and
 * RuleSet_Id are linked to their parent tables with cascading delete and update, so removing a
 * rule set or a variation also removes its link rows.
 */
using FluentMigrator;
using System.ComponentModel.DataAnnotations;
using System.Data;
using Rendario.Applications.WelterenMineral.Utils.Databases;



namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201506241445)]
    public class RuleSetSubstitutionAssociation : MreMigration
    {
        public override void Up()
        {
            var table = MreCreate.MreTable("RuleSetElementalVariations")
                .WithColumn("ElementalVariation_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_ElementalVariation", null, "ElementalVariation", "Id").OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("RuleSet_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_RuleSet", null, "Ruleset", "Id").OnDeleteOrUpdate(Rule.Cascade);



        }

    }

}
