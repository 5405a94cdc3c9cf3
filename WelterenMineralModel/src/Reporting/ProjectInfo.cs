/*
 * Holds one found measurement as a row in a project list, as built by ProjectFinder for Maps
 * layers, Nanomin files and QEMSCAN projects. The constructors copy their arguments into
 * properties that are mostly read-only, decode an optional thumbnail and derive the export flag
 * from the corruption flag. The DisplayName and Browsable attributes decide which properties a
 * property-bound grid shows. Most raw text fields are hidden and appear instead inside the two
 * composed multi-line strings, ProjectDetails and ProjectMetadata. GetCombinedName builds a
 * single-line label from the display and tileset names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Welteren.Report.Query.Common.ReportingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// One selectable row in the project list; attributes control which properties a property-bound
    /// grid shows.
    /// </summary>
    public class ProjectInfo
    {
        /// <summary>
        /// Overload without a tileset name, used for QEMSCAN projects; TilesetName stays null, so
        /// GetCombinedName returns only DisplayName.
        /// </summary>
        public ProjectInfo(string nxdFilename, byte[] thumbnailData, Guid tilesetId, string displayName, string survey,
            string sample, string sizeFraction, string replicate, string description,
            RecipeId recipeId, string recipeName,
            DateTime? measurementDate, DateTime? classifiedDate, IMeasurementDataSource dataSource,
            ISemConfiguration semConfiguration,
            bool containsCorruptLiberationData, bool containsOldDataFromIncompatibleVersionOfMapsMineralogy,
            Dictionary<SecondaryListId, string> secondaryLists, string measurementMode, bool includeEdgeParticles, bool missingSvgGrainData)
            : this(nxdFilename, thumbnailData, tilesetId, displayName, null, survey, sample, sizeFraction, replicate,
                description,
                recipeId, recipeName, measurementDate, classifiedDate, dataSource, semConfiguration,
                containsCorruptLiberationData, containsOldDataFromIncompatibleVersionOfMapsMineralogy, secondaryLists,
                measurementMode, includeEdgeParticles, missingSvgGrainData)
        {
        }

        /// <summary>
        /// Arguments are stored as given, with no null checks. A null string later shows up as
        /// empty text in the composed strings rather than throwing.
        /// </summary>
        public ProjectInfo(string projectPath, byte[] thumbnailData, Guid tilesetId, string displayName,
            string tilesetName, string survey,
            string sample, string sizeFraction, string replicate, string description,
            RecipeId recipeId, string recipeName,
            DateTime? measurementDate, DateTime? classifiedDate, IMeasurementDataSource dataSource,
            ISemConfiguration semConfiguration,
            bool containsCorruptLiberationData, bool containsOldDataFromIncompatibleVersionOfMapsMineralogy,
            Dictionary<SecondaryListId, string> secondaryLists, string measurementMode, bool includeEdgeParticles, bool missingSvgGrainData)
        {
            // Null or empty thumbnail data leaves TilesetThumbnail null; other data must decode as
            // an image or the constructor throws.
            if (thumbnailData?.Length > 0)
            {
                // The thumbnail is built while the stream is still open, because an image read by
                // Image.FromStream relies on its stream.
                using (var ms = new MemoryStream(thumbnailData))
                {
                    // Scaled to 100x100 regardless of aspect ratio; the full decoded image is not
                    // disposed.
                    TilesetThumbnail = Image.FromStream(ms).GetThumbnailImage(100, 100, null, IntPtr.Zero);
                }
            }

            // The project path is kept in a private property, so the grid never lists it.
            ProjectPath = projectPath;
            TilesetId = tilesetId;
            TilesetName = tilesetName;
            DisplayName = displayName;
            Survey = survey;
            Sample = sample;
            SizeFraction = sizeFraction;
            Replicate = replicate;
            Description = description;
            RecipeId = recipeId;
            RecipeName = recipeName;
            MeasurementDate = measurementDate;
            ClassifiedDate = classifiedDate;
            // New projects start ticked for inclusion.
            Selected = true;
            // DataSource is the object later used to reach the measurement's data, such as
            // MapsDataSource, MapsMineralogyDataSource or QemScanDataSource from ProjectFinder.
            DataSource = dataSource;
            SemConfiguration = semConfiguration;
            // Corrupt liberation data only blocks particle export; the project remains listable.
            ParticleDataExportable = !containsCorruptLiberationData;
            ContainsOldDataFromIncompatibleVersionOfMapsMineralogy =
                containsOldDataFromIncompatibleVersionOfMapsMineralogy;
            SecondaryLists = secondaryLists;
            IncludeEdgeParticles = includeEdgeParticles;
            MeasurementMode = measurementMode;
            MissingSvgGrainData = missingSvgGrainData;
            // Callers set SampleType through the object initializer after construction, overriding
            // this default.
            SampleType = default;
        }

        /// <summary>
        /// Selected, IncludeEdgeParticles and SampleType have public setters, so a bound grid can
        /// edit them; the other visible values are read-only.
        /// </summary>
        [DisplayName("Include")] public bool Selected { get; set; }

        [DisplayName("Thumbnail")] public Image TilesetThumbnail { get; private set; }

        /// <summary>
        /// Shown to the user, while the old-version and missing-SVG flags below are hidden from the
        /// grid.
        /// </summary>
        [DisplayName("Particle Data Exportable")]
        public bool ParticleDataExportable { get; }

        [DisplayName("Include Edge Particles")]
        public bool IncludeEdgeParticles { get; set; }

        [Browsable(false)] public string MeasurementMode { get; private set; }

        [Browsable(false)]
        public bool ContainsOldDataFromIncompatibleVersionOfMapsMineralogy { get; }

        [Browsable(false)] public bool MissingSvgGrainData { get; }

        [DisplayName("Measurement Details")]
        public string ProjectDetails
        {
            get
            {
                // For an unclassified Maps entry, RecipeName and ClassifiedDate are null, so the
                // text reads "Recipe: " and "Classified: " with nothing after them. A QEMSCAN
                // entry has no TilesetName, so the first line is empty. Dates use their default
                // culture formatting.
                return $"{TilesetName}\n{DisplayName}\n\nRecipe: {RecipeName}\nClassified: {ClassifiedDate}\nMeasured: {MeasurementDate}";
            }
        }

        [DisplayName("Metadata")]
        public string ProjectMetadata
        {
            get
            {
                // Each field goes on its own line; a null field leaves its label with nothing
                // after it.
                return $"Survey: {Survey}\nSample: {Sample}\nSize Fraction: {SizeFraction}\nReplicate: {Replicate}\nDescription: {Description}";
            }
        }

        /// <summary>
        /// ProjectFinder passes its computed relative path here, so this names the project's
        /// location under the searched folder rather than a title.
        /// </summary>
        [Browsable(false)] public string DisplayName { get; private set; }

        [Browsable(false)] public Guid TilesetId { get; private set; }

        [Browsable(false)] public string TilesetName { get; private set; }

        [Browsable(false)] public RecipeId RecipeId { get; private set; }

        [Browsable(false)] public string RecipeName { get; private set; }

        [DisplayName("Acquisition Date")] public DateTime? MeasurementDate { get; private set; }

        [DisplayName("Classified Date")] public DateTime? ClassifiedDate { get; private set; }

        [Browsable(false)] public string Survey { get; private set; }

        [Browsable(false)] public string Sample { get; private set; }

        [Browsable(false)] public string SizeFraction { get; private set; }

        [Browsable(false)] public string Replicate { get; private set; }

        [Browsable(false)] public string Description { get; private set; }

        /// <summary>
        /// Unlike most properties, this one can be replaced after construction.
        /// </summary>
        [Browsable(false)] public IMeasurementDataSource DataSource { get; set; }

        [Browsable(false)] public Dictionary<SecondaryListId, string> SecondaryLists { get; }

        [Browsable(false)] public ISemConfiguration SemConfiguration { get; private set; }

        /// <summary>
        /// It has no attribute, so a bound grid lists it under its own property name.
        /// </summary>
        public SampleType SampleType { get; set; }

        private string ProjectPath { get; set; }

        /// <summary>
        /// Falls back to DisplayName alone when there is no tileset name, avoiding an empty "()"
        /// suffix.
        /// </summary>
        public string GetCombinedName()
        {
            // With DisplayName "Site\A" and TilesetName "Layer1", the result is "Site\A (Layer1)".
            // An empty TilesetName is treated the same as null.
            if (string.IsNullOrEmpty(TilesetName))
            {
                return DisplayName;
            }

            return $"{DisplayName} ({TilesetName})";
        }
    }
}
