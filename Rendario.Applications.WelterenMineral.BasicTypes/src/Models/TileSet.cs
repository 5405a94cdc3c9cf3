/*
 * Stores one measurement's acquisition settings, sample descriptions, regions of interest,
 * reclassification requests and classification state. Several values are kept in raw storage
 * properties (a string, a Guid, JSON text), and typed [NotMapped] properties convert them on every
 * read and write. The public constructor runs the protected one to create the collections, then
 * Update, then creates TileSetProperties. Update also clears any stitch information and classified
 * recipe, so new acquisition settings always leave the set unstitched and unclassified.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.Utils;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class TileSet
    {
        /// <summary>
        /// Order matters: this() creates the lists first, then Update fills the settings, then the
        /// properties object is built with a back-reference to this tile set.
        /// </summary>
        public TileSet(
          Guid id,
          ISemConfiguration systemConfiguration, double bsePixelSizeMicrons,
          double mnFWHMKeV,
          double edsPixelSpacingMicrons,
          double backgroundBseThreshold,
          double bseDwellTimeMicroseconds,
          double edsDwellTimeMilliseconds,
          double tileWidthMicrons, double tileHeightMicrons, int tileSizePixels,
          double totalHorizontalMicrons, double totalVerticalMicrons
        ) : this()
        {
            Id = id;

            Update(systemConfiguration, bsePixelSizeMicrons,
                                        mnFWHMKeV,
                                        edsPixelSpacingMicrons,
                                        backgroundBseThreshold,
                                        bseDwellTimeMicroseconds,
                                        edsDwellTimeMilliseconds,
                                        tileWidthMicrons, tileHeightMicrons, tileSizePixels,
                                        totalHorizontalMicrons, totalVerticalMicrons);

            // Both thresholds start at the floor of the background threshold: 37.8 gives 37, and
            // -0.5 gives -1.
            TileSetProperties = new TileSetProperties
            {
                TileSet = this,
                Range1Threshold = (int)Math.Floor(backgroundBseThreshold),
                Range2Threshold = (int)Math.Floor(backgroundBseThreshold)
            };
        }

        public void Update(
            ISemConfiguration systemConfiguration, double bsePixelSizeMicrons,
            double mnFWHMKeV,
            double edsPixelSpacingMicrons,
            double backgroundBseThreshold,
            double bseDwellTimeMicroseconds,
            double edsDwellTimeMilliseconds,
            double tileWidthMicrons, double tileHeightMicrons, int tileSizePixels,
            double totalHorizontalMicrons, double totalVerticalMicrons)
        {
            // systemConfiguration must not be null, because its members are read directly.
            this.SemType = systemConfiguration.SemType;
            this.XRayDetectorModel = systemConfiguration.XrayDetector;
            this.BeamVoltageKeV = systemConfiguration.BeamVoltageKV;
            this.BsePixelSpacingMicrons = bsePixelSizeMicrons;
            this.MnFWHMKeV = mnFWHMKeV;
            this.EdsPixelSpacingMicrons = edsPixelSpacingMicrons;
            this.BackgroundBseThreshold = backgroundBseThreshold;
            this.BseDwellTimeMicroseconds = bseDwellTimeMicroseconds;
            this.EdsDwellTimeMilliseconds = edsDwellTimeMilliseconds;
            this.TileWidthMicrons = tileWidthMicrons;
            this.TileHeightMicrons = tileHeightMicrons;
            // The single pixel count goes into TileWidthPixels; TileHeightPixels is left untouched
            // here.
            this.TileWidthPixels = tileSizePixels;
            this.TotalHorizontalMicrons = totalHorizontalMicrons;
            this.TotalVerticalMicrons = totalVerticalMicrons;
            // Assigning null writes null to StitchInformationStore, so IsUnStitched becomes true.
            this.StitchInformation = null;
            // Through the ClassifiedRecipeId setter this also stores Guid.Empty and clears
            // ClassifiedDate.
            this.ClassifiedRecipeId = null;
        }

        #region Simple properties
        public virtual Guid Id { get; protected set; }

        public virtual string SemType { get; protected set; }
        public virtual double BeamVoltageKeV { get; protected set; }
        public virtual string XRayDetectorModel { get; protected set; }
        public virtual double? MnFWHMKeV { get; protected set; }

        /// <summary>
        /// These lists are created by the protected constructor, so a new instance starts with
        /// empty lists rather than null.
        /// </summary>
        public virtual List<Fiducial> Fiducials { get; protected set; }

        public virtual List<StagePosition> StagePositions { get; protected set; }

        [Column("PixelSizeMicrons")]
        public virtual double BsePixelSpacingMicrons { get; protected set; }

        public virtual double? EdsPixelSpacingMicrons { get; protected set; }

        /// <summary>
        /// Unlike most acquisition values, this one has a public setter, so it can change without
        /// calling Update.
        /// </summary>
        public virtual double? BackgroundBseThreshold { get; set; }

        public virtual double? BseDwellTimeMicroseconds { get; protected set; }

        public virtual double? EdsDwellTimeMilliseconds { get; protected set; }

        public virtual double? TileWidthMicrons { get; protected set; }

        public virtual double? TileHeightMicrons { get; protected set; }

        public virtual int? TileWidthPixels { get; protected set; }

        public virtual int? TileHeightPixels { get; protected set; }

        public virtual DateTime? LastModified { get; set; }

        public virtual bool? SkipEdgeParticles { get; set; }

        public virtual int? PorosityThreshold { get; set; }

        public virtual double? TotalHorizontalMicrons { get; protected set; }

        public virtual double? TotalVerticalMicrons { get; protected set; }

        public virtual DateTime? ClassifiedDate { get; protected set; }

        public virtual string Survey { get; set; }
        public virtual string SurveyDescription { get; set; }
        public virtual string Sample { get; set; }
        public virtual string SampleDescription { get; set; }
        public virtual string SizeFraction { get; set; }
        public virtual string MineralogyProject { get; set; }
        public virtual double SampleWeight { get; set; }
        public virtual string Description { get; set; }
        public virtual TilesetMetadata Metadata { get; protected set; }
        public virtual DateTime? MeasurementStartTime { get; set; }
        public virtual double ElapsedAcquisitionTime { get; set; }
        public virtual string AdditionalTags { get; set; }

        public virtual string Replicate { get; set; }
        public virtual double? SizeFractionWeight { get; set; }
        public virtual double? Depth { get; set; }
        public virtual string DepthUnits { get; set; }
        public virtual string SampleType { get; set; }

        public virtual double ElapsedClassificationTime { get; set; }

        /// <summary>
        /// Writes the raw string without going through the enum, so text that does not parse can be
        /// stored and then reads back as Unknown.
        /// </summary>
        [Obsolete]
        public void SetMeasurementModeStoreForUnitTestOnlyButNeverUseThisInProductionCode(string value)
        {
            MeasurementModeStore = value;
        }
        #endregion

        #region XrayMeasurementMode
        /// <summary>
        /// Values are persisted by name, so reordering members is harmless, but renaming one makes
        /// stored rows read as Unknown.
        /// </summary>
        public enum MeasurementModes
        {
            Grid,
            Centroid,
            Hybrid,
            Unknown,
            CX,
            NoEds,
            FullFieldLineScan
        }

        [Column("MeasurementMode")]
        protected virtual string MeasurementModeStore
        {
            get;
            set;
        }

        /// <remarks>
        /// Not persisted, so we don't have to worry about backward compatibility.
        /// </remarks>
        [NotMapped]
        public MeasurementModes MeasurementMode
        {
            get
            {
                MeasurementModes i;
                // Parsing ignores case, so "grid" gives Grid; null or unrecognised text gives
                // Unknown. Enum.TryParse also accepts numeric text.
                if (MeasurementModeStore != null && Enum.TryParse(MeasurementModeStore, true, out i))
                    return i;
                return MeasurementModes.Unknown;
            }
            // Stores the member name, for example "FullFieldLineScan".
            set { MeasurementModeStore = value.ToString(); }
        }
        #endregion

        #region ROIs
        // For GeMSe, it's number of Bse + Eds tiles; for femto stitching: number of images, etc.
        public virtual int PixelsXrayed { get; protected set; }

        public virtual List<RegionOfInterest> RegionsOfInterest { get; protected set; }

        [NotMapped]
        public RegionOfInterest MeasurementRegionOfInterest
        {
            get
            {
                // Returns null when no region has the whole-measurement code, and SingleOrDefault
                // throws if more than one has it.
                return RegionsOfInterest.SingleOrDefault(r => r.RoiNumber == RegionOfInterest.EntireMeasurementRoiCode);
            }
        }
        #endregion

        /// <summary>
        /// The regions the last classification was limited to (none: the whole measurement).
        /// </summary>
        [NotMapped]
        public List<RegionOfInterest> ClassifiedRegionsOfInterest
            => RegionsOfInterest.Where(r => r.RoiNumber == RegionOfInterest.ClassifiedRoiCode).ToList();

        #region Reclassification
        /// <summary>
        /// The reclassify actions requested for this tile set, each with its parameter; the dictionary is a copy.
        /// </summary>
        public virtual List<ReclassifyActions> ReclassifyActionRequests { get; protected set; }

        /// <summary>
        /// A new dictionary is built on each read, so editing it does not change
        /// ReclassifyActionRequests. ToDictionary throws ArgumentException if two requests share an
        /// Action.
        /// </summary>
        [NotMapped]
        public Dictionary<ReclassifyActions.ReclassifyAction, string> RequestedReclassifyActions
            => ReclassifyActionRequests.ToDictionary(a => a.Action, a => a.Parameter);
        #endregion

        #region How many pixels were X-rayed?
        public void SetPixelsXrayed(int numXrayPoints)
        {
            // The value is not checked; zero or a negative count makes NumPixelsXrayedKnown false.
            PixelsXrayed = numXrayPoints;
        }

        [NotMapped]
        public bool NumPixelsXrayedKnown
        {
            get { return PixelsXrayed > 0; }
        }
        #endregion

        #region ClassifiedRecipeId
        [Column("ClassifiedRecipeId")]
        protected virtual Guid ClassifiedRecipeIdStore
        {
            get;
            set;
        }

        [NotMapped]
        public RecipeId ClassifiedRecipeId
        {
            get
            {
                // Guid.Empty stands for "not classified"; any other value is wrapped in a new
                // RecipeId on each read.
                return ClassifiedRecipeIdStore == Guid.Empty ? null : new RecipeId(new RecipeIdSource(ClassifiedRecipeIdStore));
            }
            set
            {
                if (value == null)
                {
                    ClassifiedRecipeIdStore = Guid.Empty;
                    // Clearing the recipe clears the date as well, so the two never disagree.
                    ClassifiedDate = null;
                }
                else
                {
                    ClassifiedRecipeIdStore = value.AsGuid;
                    // The date is reset to the current UTC time on every non-null assignment, even
                    // when the id is the same.
                    ClassifiedDate = DateTime.UtcNow;
                }
            }
        }

        private class RecipeIdSource : RecipeId.IIdSource
        {
            public RecipeIdSource(Guid guid)
            {
                // The getter passes only non-empty Guids, so this assert holds on that path.
                System.Diagnostics.Trace.Assert(guid != Guid.Empty);
                Guid = guid;
            }

            public Guid Guid { get; private set; }
        }
        #endregion

        public virtual TileSetProperties TileSetProperties { get; set; }

        /// <summary>
        /// The elemental quantification parameters the stored element results were made with, as JSON (null: none stored).
        /// </summary>
        [Column("ElementalQuantificationParams")]
        protected virtual string ElementalQuantificationParamsStore { get; set; }

        [NotMapped]
        public XrayAnalysis.ElementalQuantificationParameters DecodedElementalQuantificationParams
        {
            // Each read deserializes a new object, so changes to the returned parameters are kept
            // only when the object is assigned back.
            get => ElementalQuantificationParamsStore == null ? null : JsonConvert.DeserializeObject<XrayAnalysis.ElementalQuantificationParameters>(ElementalQuantificationParamsStore);
            set => ElementalQuantificationParamsStore = value == null ? null : JsonConvert.SerializeObject(value);
        }

        #region Classification
        /// <summary>
        /// Intended to be used by the caller to store anything related to Geometallurgy-specific stitching calculations.
        /// </summary>
        [NotMapped]
        public StitchInformation StitchInformation
        {
            get
            {
                if (StitchInformationStore == null)
                    return null;
                // Each read builds a new StitchInformation through its constructor, which rebuilds
                // the tile map. IsUnStitched reads this property, so it pays the same cost.
                return JsonConvert.DeserializeObject<StitchInformation>(StitchInformationStore, SerializerSettings);
            }
            set
            {
                // Written with default serializer settings, so the text carries no type names and
                // no indentation; reading uses SerializerSettings.
                StitchInformationStore = value == null ? null : JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// A tile set that has not been stitched holds no stitch information.
        /// </summary>
        [NotMapped]
        public bool IsUnStitched => StitchInformation == null;

        [Column("StitchInformation")]
        public virtual string StitchInformationStore
        {
            get;
            protected set;
        }

        /// <summary>
        /// Auto adds or reads type names only where the runtime type differs from the declared one;
        /// the binder maps those names to types.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented,
            SerializationBinder = new StitchInformationBinder()
        };


        [NotMapped]
        public ISemConfiguration SemConfiguration
        {
            // A new configuration is built on each read, and its names pass through
            // DeviceNameMangler again.
            get { return new SystemConfiguration(SemType, XRayDetectorModel, BeamVoltageKeV); }
        }
        #endregion

        #region Client tile position calculator
        protected TileSet()
        {
            // The collections must exist before anything else runs, because the [NotMapped] ROI
            // and reclassify views enumerate them without null checks.
            RegionsOfInterest = new List<RegionOfInterest>();
            Fiducials = new List<Fiducial>();
            StagePositions = new List<StagePosition>();
            ReclassifyActionRequests = new List<ReclassifyActions>();
        }
        #endregion

        /// <summary>
        /// Stores a newly measured Mn FWHM as the EDS detector's resolution.
        /// </summary>
        public void OverwriteEdsDetectorResolution(double mnFwhmKeV)
        {
            // Overwrites any earlier value without a check; Update does the same with its
            // mnFWHMKeV argument.
            MnFWHMKeV = mnFwhmKeV;
        }

        public void SetMetadata(TilesetMetadata metadata)
        {
            // Replaces the reference; passing null clears the metadata.
            Metadata = metadata;
        }
    }
}
