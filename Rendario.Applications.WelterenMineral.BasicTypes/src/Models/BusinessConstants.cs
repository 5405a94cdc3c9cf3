/*
 * Holds the shared text labels and ids used across the mineral model: labels for spectrum and
 * mineral properties, a grouping name, default palette names, and the names of special categories
 * such as porosity and organics. The porosity compositional range id is computed from the Porosity
 * string when the type initialises, so it changes if that string changes. The porosity mineral id
 * is a fixed Guid.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class BusinessConstants
    {
        /// <summary>
        /// Each label is the exact text of the constant, with spaces in most but not in CountRate
        /// and SpectralMatch, so any change to spelling or spacing changes the string every
        /// consumer receives.
        /// </summary>
        public const string PropertyDescriptor_MnfwhmKeV = "Mn FWHM";
        public const string PropertyDescriptor_Title = "Title";
        public const string PropertyDescriptor_DetectorAngle = "Detector angle";
        public const string PropertyDescriptor_BeamCurrent = "Beam current";
        public const string PropertyDescriptor_TotalCounts = "Total counts";
        public const string PropertyDescriptor_DeadTime = "Dead time";
        public const string PropertyDescriptor_AcquisitionDate = "Acquisition date";
        public const string PropertyDescriptor_Certification = "Certification";
        public const string PropertyDescriptor_Source = "Source";
        public const string PropertyDescriptor_Remarks = "Remarks";
        public const string PropertyDescriptor_UniqueId = "Unique ID";
        public const string PropertyDescriptor_Density = "Density";
        public const string PropertyDescriptor_Hardness = "Hardness";
        public const string PropertyDescriptor_BSE = "BSE";
        public const string PropertyDescriptor_CountRate = "CountRate";
        public const string PropertyDescriptor_SpectralMatch = "SpectralMatch";

        // Grouping
        public const string Grouping_Dana = "Dana classification";

        /// <summary>
        /// Element and category palettes use the same default name, so the name alone does not say
        /// which kind of palette is meant.
        /// </summary>
        public const string DefaultElementPaletteName = "Default";
        public const string DefaultCategoryPaletteName = "Default";

        /// <summary>
        /// Being a const, this is already set when the static compositional range id below is
        /// initialised from it.
        /// </summary>
        public const string Porosity = "Porosity";

        /// <summary>
        /// The id of porosity's full compositional range (the range every full range of the solid solution Porosity has).
        /// </summary>
        public static readonly System.Guid Porosity_CompositionalRangeId = Utils.GuidUtility.CreateSolidSolutionCompositionalRangeGuid(Porosity);

        /// <summary>
        /// The id of the porosity mineral: a recipe holds porosity through a rule set on this mineral.
        /// </summary>
        public static readonly System.Guid PorosityMineralId = new System.Guid("0b0c0e11-7e2a-4c5f-9a31-5f0a70e5e001");
        /// <summary>
        /// Further special category names kept beside Porosity; like it, they are plain strings
        /// compared by their exact text.
        /// </summary>
        public const string Organics = "Organics";
        public const string Unclassified = "Unclassified";
        public const string Unmeasured = "Unmeasured";
        public const string Background = "Background";
    }
}
