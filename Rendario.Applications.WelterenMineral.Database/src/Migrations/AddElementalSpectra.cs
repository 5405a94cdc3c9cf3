/*
 * Adds tables for per-element reference spectra, named element palettes and the colour each
 * palette gives each element, then rebuilds Recipe with two nullable palette columns that carry
 * foreign keys. The rebuild creates RecipeNew, copies rows into it, drops Recipe and renames
 * RecipeNew in its place, so these steps depend on running in exactly that order.
 */
using System.Diagnostics.CodeAnalysis;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
 
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// Creates new ElementReferenceSpectra table as well as ElementPalette and ElementColours, to allow for each element to have multiple possible colours
    /// Also drops and rebuilds the Recipe table so that we can add foreign keys (so you can't delete a palette that's in use) as well as make the palettes nullable
    /// </summary>
    [Migration(201506241341)]
    public class AddElementalSpectra : MreMigration
    {
        public override void Up()
        {
            // Instrument settings and the channel layout are required, while timing, count rate
            // and calibration figures are nullable; ChannelCounts holds the channel data as one
            // binary value.
            Create
                .Table("ElementReferenceSpectra")
                    .WithColumn("Id").AsGuid().PrimaryKey().NotNullable()
                    .WithColumn("SystemConfig_SEMModel").AsString().NotNullable()
                    .WithColumn("SystemConfig_XRayDetectorModel").AsString().NotNullable()
                    .WithColumn("SystemConfig_BeamVoltageKeV").AsDouble().NotNullable()
                    .WithColumn("EnergyPerChannelKeV").AsDouble().NotNullable()
                    .WithColumn("ZeroPeakChannelOffset").AsInt32().NotNullable()
                    .WithColumn("ChannelCounts").AsBinary().NotNullable()
                    .WithColumn("RealTime").AsDouble().Nullable()
                    .WithColumn("LiveTime").AsDouble().Nullable()
                    .WithColumn("CuCountRate").AsDouble().Nullable()
                    .WithColumn("CalibrationAbs").AsDouble().Nullable()
                    .WithColumn("SigmaAbs").AsDouble().Nullable()
                    .WithColumn("SigmaLin").AsDouble().Nullable()
                    .WithColumn("AtomicNumber").AsInt32().NotNullable();

            // The two-column primary key lets a palette give each atomic number at most one
            // colour, while one element may have different colours across palettes.
            Create.Table("ElementColours")
                     .WithColumn("ElementPalette_Id").AsGuid().NotNullable().PrimaryKey()
                     .WithColumn("AtomicNumber").AsInt32().NotNullable().PrimaryKey()
                     .WithColumn("Colour").AsString().NotNullable();

            Create.Table("ElementPalette")
                     .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                     .WithColumn("Name").AsString().NotNullable();

            var table = MreCreate.MreTable("RecipeNew");
            table.WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                    .WithColumn("Name").AsString().NotNullable();
            table.WithColumn("ElementPalette").AsGuid().Nullable();
            table.SQLiteForeignKey("fk_Element_Palette", null, "ElementPalette", "Id");
            table.WithColumn("CategoryPalette").AsGuid().Nullable();
            // This key points at the existing Palette table rather than ElementPalette.
            table.SQLiteForeignKey("fk_Category_Palette", null, "Palette", "Id");

            // Only Id and Name are copied, so every migrated recipe starts with both palette
            // columns null, which their nullability allows.
            base.Execute.Sql(string.Format(@"INSERT INTO RecipeNew (Id, Name)
                          SELECT Id,
                               Name
                        FROM {0}", "Recipe"));

            // The old table must be dropped before the rename, since the name Recipe has to be
            // free.
            Delete
                .Table("Recipe");
            Rename
                .Table("RecipeNew")
                .To("Recipe");
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
