/*
 * Rebuilds SolidSolution with a new nullable Category_Id column that references Category, then
 * fills that column from each solid solution's minerals. SQLite's ALTER TABLE cannot add a foreign
 * key, so the table and both junction tables that point at it are recreated under New names,
 * filled from the old rows, dropped and renamed back. Category ids are then set in two passes: one
 * collects every solid solution id, the next runs one update per id.
 */
using FluentMigrator;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Collections.Generic;
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;


namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201507131416)]
    public class AddDanaGroupToSolidSolution : MreMigration
    {
        public override void Up()
        {

            // fk on table SolidSolution, and SolidSolutionMinerals (fk 'fk_SolidSolution')
            var solidSolutionTableNew = MreCreate.MreTable("NewSolidSolution")
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("Name").AsString().NotNullable()
                .WithColumn("Category_Id").AsGuid().Nullable();
            // Category_Id is not copied from the old table, so it starts NULL for every row until
            // the updates at the end fill it.
            solidSolutionTableNew.SQLiteForeignKey("fk_Category", null, "Category", "Id").OnDeleteOrUpdate(Rule.Cascade);



            Execute.Sql(@"INSERT INTO NewSolidSolution (Id, Name) SELECT Id, Name FROM SolidSolution");

            /*  copy old data */
            var ruleSetSolidSolutionTableNew = MreCreate.MreTable("NewRuleSetSolidSolutions")
                .WithColumn("RuleSet_Id").AsGuid().NotNullable();
                
            ruleSetSolidSolutionTableNew.SQLiteForeignKey("fk_RuleSet", null, "RuleSet", "Id").OnDeleteOrUpdate(Rule.Cascade);
            ruleSetSolidSolutionTableNew
                .WithColumn("SolidSolution_Id").AsGuid().NotNullable();
                
            // The copied junction rows reference NewSolidSolution instead of the old table, so the
            // old SolidSolution can be dropped without them pointing at it.
            ruleSetSolidSolutionTableNew.SQLiteForeignKey("fk_SolidSolution", null, "NewSolidSolution", "Id").OnDeleteOrUpdate(Rule.Cascade);
            Execute.Sql(@"INSERT INTO NewRuleSetSolidSolutions (RuleSet_Id, SolidSolution_Id) SELECT RuleSet_Id, SolidSolution_Id FROM RuleSetSolidSolutions");

            var solidSolutionMineralsTableNew = MreCreate.MreTable("NewSolidSolutionMinerals")
                .WithColumn("Mineral_Id").AsGuid().NotNullable();
            solidSolutionMineralsTableNew.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id").OnDeleteOrUpdate(Rule.Cascade);
            solidSolutionMineralsTableNew
                .WithColumn("SolidSolution_Id").AsGuid().NotNullable();
            solidSolutionMineralsTableNew.SQLiteForeignKey("fk_SolidSolution", null, "NewSolidSolution", "Id").OnDeleteOrUpdate(Rule.Cascade);
            Execute.Sql(@"INSERT INTO NewSolidSolutionMinerals (Mineral_Id, SolidSolution_Id) SELECT Mineral_Id, SolidSolution_Id FROM SolidSolutionMinerals");

            
            // Both junction tables are dropped before SolidSolution because they hold foreign keys
            // to it; the rows they held already live in the New tables.
            Delete.Table("SolidSolutionMinerals");
            Delete.Table("RuleSetSolidSolutions");
            Delete.Table("SolidSolution");
            
            Rename.Table("NewSolidSolutionMinerals").To("SolidSolutionMinerals");
            
            Rename.Table("NewRuleSetSolidSolutions").To("RuleSetSolidSolutions");
            
            
            Rename.Table("NewSolidSolution").To("SolidSolution");


            // quote(Id) returns each id as a ready SQL literal, which lets it be spliced straight
            // into the update text below.
            string solidSolutionsIdSql = @"SELECT DISTINCT quote(Id) FROM SolidSolution";
            List<string> solidSolutionsIdList = new List<string>();
            Execute.WithConnection((c, t) =>
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = t;
                    cmd.CommandText = solidSolutionsIdSql;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {

                            solidSolutionsIdList.Add(r.GetString(0));
                        }
                    }
                }
            });


            Execute.WithConnection((c, t) =>
            {
                foreach(string id in solidSolutionsIdList)
                {
                    // Walks three steps: the categories of the solution's minerals in
                    // MineralCategories, their parents, then those parents' parents, and stores
                    // the last. For example, mineral category C with parent P and grandparent G
                    // gives Category_Id = G. If no chain exists the value becomes NULL; if several
                    // grandparents result, SQLite's scalar subquery keeps only the first row.
                    string updateCmd = @"UPDATE SolidSolution SET Category_Id = (SELECT DISTINCT CategoryParent_Id FROM Category WHERE Id IN (SELECT DISTINCT CategoryParent_Id FROM Category WHERE Id IN (SELECT DISTINCT Category_Id FROM MineralCategories WHERE Mineral_Id IN (SELECT DISTINCT Mineral_Id FROM SolidSolutionMinerals WHERE SolidSolution_Id = " + id + ")))) WHERE Id = " + id;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = t;
                        cmd.CommandText = updateCmd;
                        cmd.ExecuteNonQuery();
                    }

                }
            });




        }

    }

}
