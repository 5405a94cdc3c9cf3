/*
 * Adds five recipe settings with defaults and marks the 'Unique ID' property descriptor optional.
 * It then marks every custom descriptor optional as well.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509031608)]
    public class AdditionalSettingsAndOptionalFields : MreMigration
    {
        public override void Up()
        {
            // Existing recipes take these defaults, because NOT NULL columns cannot be added
            // without one.
            Alter.Table("Recipe").AddColumn("UnclassifiedSpectralMatchThreshold").AsFloat().NotNullable().WithDefaultValue(90.0f)
                .AddColumn("OxygenImportance").AsFloat().NotNullable().WithDefaultValue(0.0f)
                .AddColumn("PreferFewerMineralsPerPixel").AsFloat().NotNullable().WithDefaultValue(0.9f)
                .AddColumn("GlobalMinBulkConcentration").AsFloat().NotNullable().WithDefaultValue(1f)
                .AddColumn("BseThreshold").AsInt32().NotNullable().WithDefaultValue(15);

            Execute.Sql("UPDATE PropertyDescriptor SET IsOptional = '1' WHERE Name = 'Unique ID';");

            // All custom ids are read and the reader is disposed before any update runs, so the
            // updates never share the connection with an open reader. Every command joins the
            // migration's transaction.
            Execute.WithConnection((c, t) =>
            {
                // SQLite's quote() returns each id as an SQL literal, so it can be concatenated
                // straight into the UPDATE below. DISTINCT avoids updating the same id twice.
                string getAllCustomIdsSql = @"SELECT DISTINCT quote(Id) from PropertyDescriptor WHERE IsCustom = '1';";
                var customIds = new System.Collections.Generic.List<string>();
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    command.CommandText = getAllCustomIdsSql;
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            customIds.Add(reader.GetString(0));
                }

                foreach (var customId in customIds)
                {
                    string setIsOptionalSql = "UPDATE PropertyDescriptor SET IsOptional = '1' WHERE Id = " + customId + ";";
                    using (var command = c.CreateCommand())
                    {
                        command.Transaction = t;
                        command.CommandText = setIsOptionalSql;
                        command.ExecuteNonQuery();
                    }

                }
            });
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
