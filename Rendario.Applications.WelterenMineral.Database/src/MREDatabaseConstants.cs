// ReSharper disable once CheckNamespace
namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// Table names kept as constants. Because C# const values are copied into the code that uses
    /// them, changing a value here needs every using assembly to be rebuilt.
    /// </summary>
    public class MREDatabaseConstants
    {
        public const string MineralCategoriesTableName = "MineralCategories";
        public const string Mineral = "Mineral";
        public const string SolidSolutionTable = "SolidSolution";
        public const string MineralGrouping = "MineralGrouping";
        public const string Recipe = "Recipe";
        public const string MineralReferenceSpectra = "MineralReferenceSpectra";
        public const string MineralComponent = "MineralComponent";
        public const string ElementalVariation = "ElementalVariation";
        public const string Palette = "Palette";
        public const string MineralProperty = "MineralProperty";
        public const string SpectrumProperty = "SpectrumProperty";
        public const string Category = "Category";
        public const string GroupingLevel = "GroupingLevel";
        public const string PropertyDescriptor = "PropertyDescriptor";
        public const string ColorPaletteCategoryAssociation = "ColorPaletteCategoryAssociation";
        /// <summary>
        /// The constant name differs from the table name it holds, which is "RecipeMinerals".
        /// </summary>
        public const string RecipeMineralAssociation = "RecipeMinerals";
        public const string RuleSetTable = "RuleSet";
        public const string ElementSymbol = "ElementSymbol";
        public const string ElementPalette = "ElementPalette";
        public const string TileSets = "TileSets";
        /// <summary>
        /// Holds the table name "RuleSetSolidSolutions", and the constant name carries a _LEGACY
        /// suffix.
        /// </summary>
        public const string SolidSolutionsRulesTable_LEGACY = "RuleSetSolidSolutions";

    }
}
