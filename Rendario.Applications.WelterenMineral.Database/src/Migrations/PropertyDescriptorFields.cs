/*
 * Rebuilds MineralProperty so that it has cascading foreign keys to Mineral and
 * PropertyDescriptor, and copies its rows across. It then removes the 'Radioactivity' descriptor,
 * adds default and range columns to PropertyDescriptor, and fills them for 'Hardness'.
 */
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [FluentMigrator.Migration(201508191432)]
    public class PropertyDescriptorFields : MreMigration
    {
        public override void Up()
        {
            // SQLite's ALTER TABLE cannot add foreign keys. The old table is therefore renamed, a
            // new one is created with the keys, the rows are copied and the old table is dropped.
            // The rename must come first to free the name.
            Rename.Table("MineralProperty").To("old_MineralProperty");

            var table = MreCreate.MreTable("MineralProperty");

            table
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("ValueDouble").AsDouble().Nullable()
                .WithColumn("ValueText").AsString().Nullable()
                .WithColumn("ValueBoolean").AsBoolean().Nullable()
                .WithColumn("Mineral_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
                .OnDeleteOrUpdate(System.Data.Rule.Cascade);

            table
                .WithColumn("PropertyDescriptor_Id").AsGuid().NotNullable();
            table.SQLiteForeignKey("fk_PropertyDescriptor", null, "PropertyDescriptor", "Id")
                .OnDeleteOrUpdate(System.Data.Rule.Cascade);

            // Only these six columns are carried over, and any other columns are lost when the old
            // table is dropped.
            Execute.Sql(@"INSERT INTO MineralProperty (Id, ValueDouble, ValueText, ValueBoolean, Mineral_Id, PropertyDescriptor_Id)
                          SELECT Id, ValueDouble, ValueText, ValueBoolean, Mineral_Id, PropertyDescriptor_Id
                        FROM old_MineralProperty");

            Delete.Table("old_MineralProperty");

            // Runs after the rebuild, so the cascade rule declared above can remove that
            // descriptor's MineralProperty rows when SQLite enforces foreign keys.
            Execute.Sql("DELETE FROM PropertyDescriptor WHERE Name = 'Radioactivity';");

            Alter.Table("PropertyDescriptor")
                .AddColumn("DefaultValue").AsString().Nullable()
                .AddColumn("MinRange").AsDouble().Nullable()
                .AddColumn("MaxRange").AsDouble().Nullable();

            Execute.Sql("UPDATE PropertyDescriptor SET IsCustom = '1', MinRange = '0', MaxRange = '10' , DefaultValue = '0' WHERE Name = 'Hardness';");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
