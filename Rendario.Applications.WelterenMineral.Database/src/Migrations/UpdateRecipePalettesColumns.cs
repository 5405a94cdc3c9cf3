/*
 * Rebuilds Recipe and RuleSet so that Recipe's palette columns become ElementPalette_Id and
 * CategoryPalette_Id, with foreign keys to ElementPalette and Palette. Each new table is created
 * under a temporary name and filled from the old one, and RuleSet's recipe reference points at the
 * new recipe table. The old tables are then dropped and the new ones renamed to the original
 * names.
 */
using FluentMigrator;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201507091043)]
    public class UpdateRecipePalettesColumns : MreMigration
    {

        public override void Up()
        {

            string recipeTableNameNew = "RecipeNew";
            var recipeTableNew = MreCreate.MreTable(recipeTableNameNew)
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("Name").AsString().NotNullable()
                .WithColumn("ElementPalette_Id").AsGuid().Nullable();
            recipeTableNew.SQLiteForeignKey("fk_ElementPalette", null, "ElementPalette", "Id");
            recipeTableNew
                .WithColumn("CategoryPalette_Id").AsGuid().Nullable();
            recipeTableNew.SQLiteForeignKey("fk_Palette", null, "Palette", "Id");

            // The old ElementPalette and CategoryPalette columns are copied positionally into the
            // new *_Id columns; only the column names change, not the values.
            Execute.Sql(@"INSERT INTO " + recipeTableNameNew + " (Id, Name, ElementPalette_Id, CategoryPalette_Id ) SELECT Id, Name, ElementPalette, CategoryPalette FROM Recipe");

            string ruleSetTableNameNew = "RuleSetNew";
            var ruleSetTableNew = MreCreate.MreTable(ruleSetTableNameNew)
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("TraceMineral").AsBoolean().NotNullable()
                .WithColumn("Recipe_Id").AsGuid().NotNullable();

            ruleSetTableNew.SQLiteForeignKey("fk_" + recipeTableNameNew, null, recipeTableNameNew, "Id").OnDeleteOrUpdate(Rule.Cascade);
            ruleSetTableNew
                .WithColumn("Mineral_Id").AsGuid().NotNullable();
            ruleSetTableNew.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
            ruleSetTableNew
                .WithColumn("SolidSolutionOverriden").AsBoolean().NotNullable().WithDefaultValue(false);

            // The WithDefaultValue(false) on SolidSolutionOverriden does not come into play here,
            // because the insert copies that column explicitly.
            Execute.Sql(@"INSERT INTO " + ruleSetTableNameNew + " (Id, TraceMineral, Recipe_Id, Mineral_Id, SolidSolutionOverriden ) SELECT Id, TraceMineral, Recipe_Id, Mineral_Id, SolidSolutionOverriden FROM RuleSet");



            // RuleSet is dropped first because it holds a foreign key to Recipe.
            Delete.Table("RuleSet");
            Delete.Table("Recipe");

            Rename.Table(ruleSetTableNameNew).To("RuleSet");

            Rename.Table(recipeTableNameNew).To("Recipe");
        }

    }

}
