/*
 * Rebuilds Recipe and RuleSet by creating new tables, copying rows into them, dropping the
 * originals and renaming the copies to the old names. Recipe keeps only the columns listed here,
 * so any other column it had is lost when the old table is dropped. RuleSet is rebuilt as well
 * because its recipe foreign key has to point at the new recipe table. Down throws, so the change
 * is one-way.
 */
using System;
using System.Data;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201609281518)]
    public class RemovePorosityOrganicsThreshold : MreMigration
    {
        public override void Up()
        {
            var recipeTable = MreCreate.MreTable("RecipeNew");
            recipeTable
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("Name").AsString().NotNullable();
            recipeTable
                .WithColumn("ElementPalette_Id").AsGuid().Nullable();
            recipeTable
                .SQLiteForeignKey("fk_ElementPalette", null, "ElementPalette", "Id");
            recipeTable
                .WithColumn("CategoryPalette_Id").AsGuid().Nullable();
            recipeTable
                .SQLiteForeignKey("fk_Palette", null, "Palette", "Id");
            // These defaults fill any column an insert leaves out, including the copy below.
            recipeTable
                .WithColumn("MineralsPerPixel").AsInt32().NotNullable().WithDefaultValue(3)
                .WithColumn("MinimumMineralConcentration").AsFloat().NotNullable().WithDefaultValue(10f)
                .WithColumn("GlobalMineralListReduction").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("UnclassifiedSpectralMatchThreshold").AsFloat().NotNullable().WithDefaultValue(90f)
                .WithColumn("OxygenImportance").AsFloat().NotNullable().WithDefaultValue(0f)
                .WithColumn("PreferFewerMineralsPerPixel").AsFloat().NotNullable().WithDefaultValue(0.9f)
                .WithColumn("GlobalMinBulkConcentration").AsFloat().NotNullable().WithDefaultValue(1f)
                .WithColumn("PorosityColour").AsString().NotNullable().WithDefaultValue("#FFFFFF")
                .WithColumn("OrganicsColour").AsString().NotNullable().WithDefaultValue("#FFFF00")
                .WithColumn("PorosityDensity").AsDouble().Nullable().WithDefaultValue(1)
                .WithColumn("OrganicsDensity").AsDouble().Nullable().WithDefaultValue(1)
                .WithColumn("UnclassifiedColour").AsString().NotNullable().WithDefaultValue("#FFC000");

            // UnclassifiedColour is in neither list, so every copied recipe gets #FFC000; the two
            // lists pair by position, so their order must match.
            Execute.Sql(
                "INSERT INTO RecipeNew (Id, Name, ElementPalette_Id, CategoryPalette_Id, MineralsPerPixel, MinimumMineralConcentration, GlobalMineralListReduction, UnclassifiedSpectralMatchThreshold, OxygenImportance,PreferFewerMineralsPerPixel, GlobalMinBulkConcentration, PorosityColour, OrganicsColour, PorosityDensity, OrganicsDensity) " +
                "SELECT Id, Name, ElementPalette_Id, CategoryPalette_Id, MineralsPerPixel, MinimumMineralConcentration, GlobalMineralListReduction, UnclassifiedSpectralMatchThreshold, OxygenImportance,PreferFewerMineralsPerPixel, GlobalMinBulkConcentration, PorosityColour, OrganicsColour, PorosityDensity, OrganicsDensity " +
                "FROM Recipe");

            // The new rule-set table references RecipeNew, not the Recipe table that is about to
            // be dropped.
            var ruleSetTable = MreCreate.MreTable("RuleSetNew");
            ruleSetTable
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey();
            ruleSetTable
                .WithColumn("TraceMineral").AsBoolean().NotNullable();
            ruleSetTable
                .WithColumn("Recipe_Id").AsGuid().NotNullable();
            // When SQLite enforces foreign keys, deleting a recipe or mineral removes its rule
            // sets, and changing its Id updates them.
            ruleSetTable
                .SQLiteForeignKey("fk_RecipeNew", null, "RecipeNew", "Id")
                .OnDeleteOrUpdate(Rule.Cascade);
            ruleSetTable
                .WithColumn("Mineral_Id").AsGuid().NotNullable();
            ruleSetTable
                .SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
                .OnDeleteOrUpdate(Rule.Cascade);
            ruleSetTable
                .WithColumn("SolidSolutionOverriden").AsBoolean().NotNullable().WithDefaultValue(false);

            // Rule sets are copied after recipes, so each Recipe_Id already exists in RecipeNew
            // when the key is checked.
            Execute.Sql(
                "INSERT INTO RuleSetNew (Id, TraceMineral, Recipe_Id, Mineral_Id, SolidSolutionOverriden ) " +
                "SELECT Id, TraceMineral, Recipe_Id, Mineral_Id, SolidSolutionOverriden " +
                "FROM RuleSet");

            // RuleSet goes first because its rows reference Recipe.
            Delete.Table("RuleSet");
            Delete.Table("Recipe");

            // Renaming last gives the rebuilt tables their old names, so queries against Recipe
            // and RuleSet keep working.
            Rename.Table("RuleSetNew").To("RuleSet");
            Rename.Table("RecipeNew").To("Recipe");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
