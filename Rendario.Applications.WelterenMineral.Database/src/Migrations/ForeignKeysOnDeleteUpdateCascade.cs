/*
 * Rebuilds ColorPaletteCategoryAssociation and SpectrumProperty so that their foreign keys cascade
 * on delete or update. SQLite cannot add constraints to an existing table, so each table is
 * recreated under a temporary name with the new keys. The rows are copied across, the old table is
 * dropped, and the new one is renamed to the old name. FluentMigrator runs migrations in ascending
 * number order, and this number is the highest among these migrations, so this runs after them.
 */
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System;

    using FluentMigrator;

    [Migration(201601211741L)]
    public class ForeignKeysOnDeleteUpdateCascade : MreMigration
    {
        public override void Up()
        {
            #region ColorPaletteCategoryAssociation

            // The table is built under a temporary name because the original still holds the data
            // that is copied across next.
            var colorTableName = "ColorPaletteCategoryAssociationNew";

            // Create a new table
            this.MreCreate.MreTable(colorTableName)
                .WithColumn("Id")
                    .AsGuid()
                    .NotNullable()
                    .PrimaryKey()
                .WithColumn("Color")
                    .AsString()
                    .NotNullable()
                .WithColumn("Palette_Id")
                    .AsGuid()
                    .NotNullable()
                        .SQLiteForeignKey("fk_Palette", null, "Palette", "Id")
                        .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                .WithColumn("Category_Id")
                    .AsGuid()
                    .NotNullable()
                        .SQLiteForeignKey("fk_Category", null, "Category", "Id")
                        .OnDeleteOrUpdate(System.Data.Rule.Cascade);

                // The Id values are copied unchanged, so other rows that refer to these
                // associations still match after the swap.
                Execute.Sql($"INSERT INTO {colorTableName} (Id, Color, Palette_Id, Category_Id ) SELECT Id, Color, Palette_Id, Category_Id FROM ColorPaletteCategoryAssociation");

            #endregion

            #region SpectrumPropertyNew

            // Same rebuild for SpectrumProperty. Its cascading keys point to
            // MineralReferenceSpectra and PropertyDescriptor.
            var propertyTableName = "SpectrumPropertyNew";

            // Do the fine once for the relationship from spectrum -> property
            this.MreCreate.MreTable(propertyTableName)
                .WithColumn("Id")
                    .AsGuid()
                    .NotNullable()
                    .PrimaryKey()
                .WithColumn("ValueDouble")
                    .AsDouble()
                    .Nullable()
                .WithColumn("ValueText")
                    .AsString()
                    .Nullable()
                .WithColumn("ValueBoolean")
                    .AsBoolean()
                    .Nullable()
                .WithColumn("IsOptional")
                    .AsBoolean()
                    .Nullable()
                .WithColumn("Spectrum_Id")
                    .AsGuid()
                    .NotNullable()
                        .SQLiteForeignKey("fk_MineralReferenceSpectra", null, "MineralReferenceSpectra", "Id")
                        .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                .WithColumn("PropertyDescriptor_Id")
                    .AsGuid()
                    .NotNullable()
                        .SQLiteForeignKey("fk_PropertyDescriptor", null, "PropertyDescriptor", "Id")
                        .OnDeleteOrUpdate(System.Data.Rule.Cascade);

            // IsOptional is not in the copied column list, so every copied row holds NULL there.
            Execute.Sql($"INSERT INTO {propertyTableName} (Id, ValueDouble, ValueText, ValueBoolean, Spectrum_Id, PropertyDescriptor_Id) SELECT Id, ValueDouble, ValueText, ValueBoolean, Spectrum_Id, PropertyDescriptor_Id FROM SpectrumProperty");

            #endregion

            // Remove the old tables
            Delete.Table("ColorPaletteCategoryAssociation");
            // The old tables are dropped only after both copies are done. Dropping them earlier
            // would lose their rows.
            Delete.Table("SpectrumProperty");

            // Switch the names
            Rename.Table(colorTableName).To("ColorPaletteCategoryAssociation");
            // Renaming back to the original names means queries written against
            // ColorPaletteCategoryAssociation and SpectrumProperty keep working against the
            // rebuilt tables.
            Rename.Table(propertyTableName).To("SpectrumProperty");
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
