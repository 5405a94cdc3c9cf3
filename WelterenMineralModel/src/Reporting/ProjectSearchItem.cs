/*
 * Holds one project or measurement search result as a set of public fields plus two properties,
 * with no behaviour of its own; whoever builds a result fills these in directly.
 */
namespace WelterenMineralModel.Reporting
{
    using System;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models;
    using Rendario.Applications.WelterenMineral.Database;
    using Rendario.Applications.WelterenMineral.Report.Query.Common;

    /// <summary>
    /// Project/measurement search result.
    /// </summary>
    public class ProjectSearchItem
    {
        /// <summary>
        /// Nothing here validates or defaults these fields, so an unset DateTime stays at
        /// DateTime.MinValue, an unset string or array stays null, and numbers stay zero.
        /// </summary>
        public Guid TilesetId;
        public string SemType;
        public string XrayDetectorModel;
        public double BeamVoltage;
        public RecipeId ClassifiedRecipeId;
        public string RecipeName;
        public DateTime LastModified;
        public int ModalMinRecordCount;
        public DateTime MeasurementDate;
        public string Survey;
        public string Sample;
        public string SizeFraction;
        public byte[] ThumbnailImageData;
        public bool IncompatibleOldDatasetNotSuitedForExport;
        public string MeasurementMode;
        public bool IncludeEdgeParticles;
        public SampleType SampleType;

        /// <summary>
        /// Gets or sets the replicate.
        /// </summary>
        /// <value>
        /// The replicate.
        /// </value>
        public string Replicate { get; set; }

        public string Description { get; set; }
    }
}
