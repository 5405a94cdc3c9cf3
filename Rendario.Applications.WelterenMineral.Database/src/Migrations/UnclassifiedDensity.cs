/*
 * Adds a nullable UnclassifiedDensity column to Recipe, then sets it to 1 for every existing
 * recipe, using the migration's connection and transaction.
 */
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using System.Data.SQLite;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201911150900)]
    public class UnclassifiedDensity : MreMigration
    {
        public override void Up()
        {
            Alter.Table("Recipe")
                .AddColumn("UnclassifiedDensity")
                .AsDouble()
                .Nullable();

            this.Execute.WithConnection((c, t) =>
            {
                // The column was just added, so every existing row is NULL here and all of them
                // get 1. Rows inserted later without a value stay NULL, because the column has no
                // default.
                var sql = string.Format("UPDATE Recipe SET UnclassifiedDensity = 1 WHERE UnclassifiedDensity IS NULL");
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            });
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
