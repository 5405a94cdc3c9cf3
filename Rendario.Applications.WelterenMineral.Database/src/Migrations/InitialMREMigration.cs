/*
 * Builds the mineral database schema in one forward-only step, then moves existing X-ray spectrum
 * data into a new layout. Up first declares the mineral, category, spectrum, palette, recipe,
 * grouping and property-descriptor tables through MreCreate, linking them by Guid foreign keys. It
 * then renames XrayPositionRecords to MeasuredPoints, creates MeasuredSpectra, fills it by joining
 * the old XRayRecords with MeasuredPoints and TileSets, and finally drops XRayRecords. The rename
 * must run before the INSERT, which refers to MeasuredPoints by its new name, and the copy must
 * run before the delete. Down offers no way back.
 */
using System.Data;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  /// <summary>
  /// The initial migration for the MRE databases.
  /// </summary>
  [Migration(201506151300)]
  public class InitialMREMigration : MreMigration
  {
    /// <summary>
    /// Rolling back past this migration throws NotSupportedException, because no reverse steps are
    /// defined for the rename, the data copy or the table drop.
    /// </summary>
    public override void Down()
    {
      throw new System.NotSupportedException();
    }

    public override void Up()
    {
      #region Create tables

      // Mineral holds only its Guid key, and the other tables point back to it through Mineral_Id
      // columns.
      MreCreate.MreTable("Mineral")
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey();

      // Each row keeps one value in one of three nullable typed columns, ValueDouble, ValueText or
      // ValueBoolean, and ties it to one mineral and one PropertyDescriptor row.
      var mineralProperty = MreCreate.MreTable("MineralProperty");
      mineralProperty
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
        .WithColumn("Mineral_Id")
        .AsGuid()
        .NotNullable();
      // Rule.Cascade comes from System.Data and is passed for both delete and update, so removing
      // or re-keying a Mineral carries through to its property rows.
      mineralProperty.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);
      mineralProperty
        .WithColumn("PropertyDescriptor_Id")
        .AsGuid()
        .NotNullable();
      // No Rule is given for this link, unlike the Mineral link above, and the PropertyDescriptor
      // table it names is only declared near the end of Up.
      mineralProperty.SQLiteForeignKey("fk_PropertyDescriptor", null, "PropertyDescriptor", "Id");

      var mineralComponent = MreCreate.MreTable("MineralComponent");
      mineralComponent
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("ElementSymbol")
        .AsString()
        .NotNullable()
        .WithColumn("Percentage")
        .AsFloat()
        .NotNullable()
        .WithColumn("Mineral_Id")
        .AsGuid()
        .NotNullable();
      // Percentage is stored as a float per element symbol, and a mineral may have any number of
      // component rows.
      mineralComponent.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      var elementalVariation = MreCreate.MreTable("ElementalVariation");
      elementalVariation
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("ElementSymbol")
        .AsString()
        .NotNullable()
        .WithColumn("MinPercentage")
        .AsFloat()
        .NotNullable()
        .WithColumn("MaxPercentage")
        .AsFloat()
        .NotNullable()
        .WithColumn("MineralComponent_Id")
        .AsGuid()
        .NotNullable();
      // With cascades on both this link and the MineralComponent-to-Mineral link, a delete on
      // Mineral carries through two levels, down to the element variations.
      elementalVariation.SQLiteForeignKey("fk_MineralComponent", null, "MineralComponent", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      var category = MreCreate.MreTable("Category");
      category
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("Name")
        .AsString()
        .NotNullable()
        .WithColumn("CategoryId")
        .AsString()
        .Nullable()
        .WithColumn("CategoryParent_Id")
        .AsGuid()
        .Nullable();
      // Category points to itself through CategoryParent_Id, which is nullable so that top-level
      // categories can have no parent.
      category.SQLiteForeignKey("fk_Category", null, "Category", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);
      category
        .WithColumn("Level_Id")
        .AsGuid()
        .Nullable();
      // Level_Id is nullable, and GroupingLevel is declared further down in Up.
      category.SQLiteForeignKey("fk_GroupingLevel", null, "GroupingLevel", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      // This is a pure link table with two foreign keys and no primary key, so no constraint shown
      // here stops the same mineral–category pair from being stored twice.
      var mineralCategories = MreCreate.MreTable("MineralCategories");
      mineralCategories
        .WithColumn("Mineral_Id")
        .AsGuid()
        .NotNullable();
      mineralCategories.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);
      mineralCategories
        .WithColumn("Category_Id")
        .AsGuid()
        .NotNullable();
      mineralCategories.SQLiteForeignKey("fk_Category", null, "Category", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      // These columns mirror MeasuredSpectra below, except that ChannelCounts is nullable here and
      // each row belongs to a Mineral through Mineral_Id.
      var referenceSpectra = MreCreate.MreTable("MineralReferenceSpectra");
      referenceSpectra
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("SystemConfig_SEMModel")
        .AsString()
        .NotNullable()
        .WithColumn("SystemConfig_XRayDetectorModel")
        .AsString()
        .NotNullable()
        .WithColumn("SystemConfig_BeamVoltageKeV")
        .AsDouble()
        .NotNullable()
        .WithColumn("EnergyPerChannelKeV")
        .AsDouble()
        .NotNullable()
        .WithColumn("ZeroPeakChannelOffset")
        .AsInt32()
        .NotNullable()
        .WithColumn("ChannelCounts")
        .AsBinary()
        .Nullable()
        .WithColumn("RealTime")
        .AsDouble()
        .Nullable()
        .WithColumn("LiveTime")
        .AsDouble()
        .Nullable()
        .WithColumn("CuCountRate")
        .AsDouble()
        .Nullable()
        .WithColumn("CalibrationAbs")
        .AsDouble()
        .Nullable()
        .WithColumn("SigmaAbs")
        .AsDouble()
        .Nullable()
        .WithColumn("SigmaLin")
        .AsDouble()
        .Nullable()
        .WithColumn("Mineral_Id")
        .AsGuid()
        .NotNullable();
      referenceSpectra.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      // This has the same typed-value layout as MineralProperty, plus IsOptional, and hangs off a
      // reference spectrum instead of a mineral.
      var spectrumProperty = MreCreate.MreTable("SpectrumProperty");
      spectrumProperty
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
        .NotNullable();
      spectrumProperty.SQLiteForeignKey("fk_MineralReferenceSpectra", null, "MineralReferenceSpectra", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);
      spectrumProperty
        .WithColumn("PropertyDescriptor_Id")
        .AsGuid()
        .NotNullable();
      spectrumProperty.SQLiteForeignKey("fk_PropertyDescriptor", null, "PropertyDescriptor", "Id");

      MreCreate.MreTable("SolidSolution")
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("Name")
        .AsString()
        .NotNullable();

      // This links minerals and solid solutions many-to-many, with a cascade on both sides.
      var solidSolutionMinerals = MreCreate.MreTable("SolidSolutionMinerals");
      solidSolutionMinerals
        .WithColumn("Mineral_Id")
        .AsGuid()
        .NotNullable();
      solidSolutionMinerals.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);
      solidSolutionMinerals
        .WithColumn("SolidSolution_Id")
        .AsGuid()
        .NotNullable();
      solidSolutionMinerals.SQLiteForeignKey("fk_SolidSolution", null, "SolidSolution", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      MreCreate.MreTable("Palette")
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("Name")
        .AsString()
        .NotNullable();

      // Color is stored as a string, and neither the Palette link nor the Category link is given a
      // Rule.
      var colorAssociation = MreCreate.MreTable("ColorPaletteCategoryAssociation");
      colorAssociation
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey();
      colorAssociation
        .WithColumn("Color")
        .AsString()
        .NotNullable();
      colorAssociation
        .WithColumn("Palette_Id")
        .AsGuid()
        .NotNullable();
      colorAssociation.SQLiteForeignKey("fk_Palette", null, "Palette", "Id");
      colorAssociation
        .WithColumn("Category_Id")
        .AsGuid()
        .NotNullable();
      colorAssociation.SQLiteForeignKey("fk_Category", null, "Category", "Id");

      // Recipe has three nullable columns, MineralPalette, ElementPalette and CategoryPalette, and
      // each one points to Palette under its own constraint name.
      var recipe = MreCreate.MreTable("Recipe");
      recipe
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("Name")
        .AsString()
        .NotNullable()
        .WithColumn("MineralPalette")
        .AsGuid()
        .Nullable();
      recipe.SQLiteForeignKey("fk_Mineral_Palette", null, "Palette", "Id");
      recipe
        .WithColumn("ElementPalette")
        .AsGuid()
        .Nullable();
      recipe.SQLiteForeignKey("fk_Element_Palette", null, "Palette", "Id");
      recipe
        .WithColumn("CategoryPalette")
        .AsGuid()
        .Nullable();
      recipe.SQLiteForeignKey("fk_Category_Palette", null, "Palette", "Id");

      // This links recipes to minerals, and deleting either side cascades into it.
      var recipeMinerals = MreCreate.MreTable("RecipeMinerals");
      recipeMinerals
        .WithColumn("Mineral_Id")
        .AsGuid()
        .NotNullable();
      recipeMinerals.SQLiteForeignKey("fk_Mineral", null, "Mineral", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);
      recipeMinerals
        .WithColumn("Recipe_Id")
        .AsGuid()
        .NotNullable();
      recipeMinerals.SQLiteForeignKey("fk_Recipe", null, "Recipe", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      MreCreate.MreTable("MineralGrouping")
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("Name")
        .AsString()
        .NotNullable();

      // Each level belongs to one MineralGrouping and carries an integer Order, and Category rows
      // point to a level through Level_Id.
      var groupingLevel = MreCreate.MreTable("GroupingLevel");
      groupingLevel
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("Name")
        .AsString()
        .NotNullable()
        .WithColumn("Order")
        .AsInt32()
        .NotNullable()
        .WithColumn("MineralGrouping_Id")
        .AsGuid()
        .NotNullable();
      groupingLevel.SQLiteForeignKey("fk_MineralGrouping", null, "MineralGrouping", "Id")
          .OnDeleteOrUpdate(Rule.Cascade);

      // DataType and ParentType are plain integers with no meaning defined here. DataType has no
      // nullability call, and IsCustom defaults to false.
      MreCreate.MreTable("PropertyDescriptor")
        .WithColumn("Id")
        .AsGuid()
        .NotNullable()
        .PrimaryKey()
        .WithColumn("Name")
        .AsString()
        .NotNullable()
        .WithColumn("DataType")
        .AsInt32()
        .WithColumn("Unit")
        .AsString()
        .Nullable()
        .WithColumn("IsCustom")
        .AsBoolean()
        .NotNullable()
        .WithDefaultValue(false)
        .WithColumn("IsOptional")
        .AsBoolean()
        .Nullable()
        .WithColumn("ParentType")
        .AsInt32()
        .NotNullable();

      #endregion

      // Renamed the parameters table for measured x-ray points so it's more clear what is going on in there.
      Rename.Table("XrayPositionRecords")
          .To("MeasuredPoints");

      // This table is created with the plain Create.Table, not MreCreate. Its column order matters
      // because the INSERT below names no target columns. ChannelCounts is NotNullable, so any
      // source row with a null ChannelData makes the INSERT fail.
      Create.Table("MeasuredSpectra")
          .WithColumn("Id")
          .AsGuid()
          .PrimaryKey()
          .NotNullable()
          .WithColumn("SystemConfig_SEMModel")
          .AsString()
          .NotNullable()
          .WithColumn("SystemConfig_XRayDetectorModel")
          .AsString()
          .NotNullable()
          .WithColumn("SystemConfig_BeamVoltageKeV")
          .AsDouble()
          .NotNullable()
          .WithColumn("EnergyPerChannelKeV")
          .AsDouble()
          .NotNullable()
          .WithColumn("ZeroPeakChannelOffset")
          .AsInt32()
          .NotNullable()
          .WithColumn("ChannelCounts")
          .AsBinary()
          .NotNullable()
          .WithColumn("RealTime")
          .AsDouble()
          .Nullable()
          .WithColumn("LiveTime")
          .AsDouble()
          .Nullable()
          .WithColumn("CuCountRate")
          .AsDouble()
          .Nullable()
          .WithColumn("CalibrationAbs")
          .AsDouble()
          .Nullable()
          .WithColumn("SigmaAbs")
          .AsDouble()
          .Nullable()
          .WithColumn("SigmaLin")
          .AsDouble()
          .Nullable();

      // Values are matched to columns by position: SemType fills SystemConfig_SEMModel,
      // ZeroChannel fills ZeroPeakChannelOffset and ChannelData fills ChannelCounts, and the Id is
      // taken over unchanged, so each new spectrum shares its Id with its MeasuredPoints row. The
      // inner joins copy only the XRayRecords rows that have a MeasuredPoints row with the same Id
      // and whose TileSetId matches a TileSets row. For example, out of 10 records with 2 lacking
      // a point, only 8 are copied.
      Execute.Sql(@"INSERT INTO MeasuredSpectra
                          SELECT XRayRecords.Id,
                                TileSets.SemType,
                                TileSets.XRayDetectorModel,
                                TileSets.BeamVoltageKeV,
                                EnergyPerChannelKeV,
                                ZeroChannel,
                                ChannelData,
                                RealTime,
                                LiveTime,
                                CuCountRate,
                                CalibrationAbs,
                                SigmaAbs,
                                SigmaLin
                          FROM XRayRecords
                          INNER JOIN MeasuredPoints ON MeasuredPoints.Id = XRayRecords.Id 
                          INNER JOIN TileSets ON MeasuredPoints.TileSetId = TileSets.Id");

      // This runs only after the copy. Any XRayRecords rows that the inner joins skipped are
      // dropped here and not kept anywhere else.
      Delete.Table("XRayRecords");
    }
  }
}
