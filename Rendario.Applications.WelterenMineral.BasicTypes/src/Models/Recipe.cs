/*
 * Models a recipe: an entity mapped to the Recipe table that holds a list of rule sets, each
 * wrapping a mineral, plus settings for spectral matching, phase reconstruction, two BSE ranges
 * and unclassified pixels. Each property setter returns early on an equal value, and otherwise
 * stores the value and raises change notifications. Colours are kept as hex strings and exposed as
 * parsed Color values. GetRecipeSolidSolutions builds the recipe's solid solutions in a fixed
 * order: series with two or more members present, then one entry per leftover mineral, then
 * removal of entries contained in another, and finally the Unclassified entry. Validation combines
 * data annotation attributes with RuleSetValidation and RangeTypeValidation, which read the Recipe
 * back from the validation context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// The entity is validated through DataModelValidationBase and implements RecipeId.IIdSource so
    /// that Id can build a RecipeId from the instance itself.
    /// </summary>
    [Table("Recipe")]
    public class Recipe :
        DataModelValidationBase,
        RecipeId.IIdSource
    {
        /// <summary>
        /// Backing fields for the properties below. Each one is written only through its property,
        /// so any change goes through the equality check and notification in the setter.
        /// </summary>
        private string name;
        private Guid elementPalette_Id;
        private ElementPalette elementPalette;
        private Guid categoryPalette_Id;
        private Palette categoryPalette;
        private List<RuleSet> ruleSets;
        private float? preferFewerMineralsPerPixel;
        private float? unclassifiedSpectralMatchThreshold;
        private float? oxygenImportance;
        private int longAcquisitionMinimumPhotons;
        private float? longAcquisitionSpectralMatchThreshold;
        private int mineralsPerPixel;
        private float? minimumMineralConcentration;
        private bool globalMineralListReduction;
        private float? globalMinBulkConcentration;
        private double? range2Density;
        private double? range1Density;
        /// <summary>
        /// The three colour fields hold hex text produced by ToHexString. The Color properties
        /// parse this text on every read.
        /// </summary>
        private string range1ColourString;
        private string range2ColourString;
        private double? unclassifiedDensity;
        private string unclassifiedColourString;
        private BseRangeType range1Type;
        private BseRangeType range2Type;

        /// <summary>
        /// Chains to the parameterless constructor first, so RuleSets is an empty list before any
        /// default is applied. The defaults chosen here satisfy every Range attribute on the class.
        /// </summary>
        public Recipe(string name, Palette categoryPalette, ElementPalette elementPalette)
            : this()
        {
            this.Name = name;
            this.CategoryPalette = categoryPalette;
            this.ElementPalette = elementPalette;
            this.PreferFewerMineralsPerPixel = 0.8f;
            this.UnclassifiedSpectralMatchThreshold = 80f;
            this.Range1Density = 1d;
            this.OxygenImportance = 13.5f;
            this.LongAcquisitionMinimumPhotons = 10000;
            // Copies the value just assigned (80). Because float? is a value type, later changes
            // to either threshold do not affect the other.
            this.LongAcquisitionSpectralMatchThreshold = this.UnclassifiedSpectralMatchThreshold;
            this.MineralsPerPixel = 2;
            this.MinimumMineralConcentration = 10f;
            this.GlobalMineralListReduction = true;
            this.GlobalMinBulkConcentration = 0.01f;            
            this.Range1ColourString = System.Windows.Media.Colors.White.ToHexString();
            this.Range2ColourString = System.Windows.Media.Colors.Yellow.ToHexString();
            // An opaque colour with red 255, green 192 and blue 0, stored in the same hex form as
            // the two range colours.
            this.UnclassifiedColourString = System.Windows.Media.Color.FromArgb(255, 255, 192, 0).ToHexString();
            this.Range2Density = 1d;
            this.UnclassifiedDensity = 1d;
            // Range1 is Background and Range2 is Unused. Because the two types differ, a new
            // recipe passes RangeTypeValidation.
            this.Range1Type = BseRangeType.Background;
            this.Range2Type = BseRangeType.Unused;
        }

        /// <summary>
        /// Only creates an empty RuleSets list. All other settings keep their language defaults: 0,
        /// null, false, and the zero value of BseRangeType. Because both constructors run this
        /// code, RuleSets starts non-null, and ToString and the validators rely on that.
        /// </summary>
        [Obsolete]
        public Recipe()
        {
            this.RuleSets = new List<RuleSet>();
        }

        public override string ToString()
        {
            // Counts rule sets, not distinct minerals. Each rule set carries one mineral.
            return $"Recipe: {this.Name} with {this.RuleSets.Count} minerals";
        }

        public RecipeId Id
        {
            // Builds a new RecipeId on every read, so two reads return different instances that
            // come from the same recipe.
            get { return new RecipeId(this); } 
        }

        public virtual string Name
        {
            get => this.name;
            set
            {
                // The comparison is ordinal, so a change that only alters letter case still counts
                // as a change and raises a notification.
                if (string.Equals(this.name, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Foreign key column for ElementPalette. Setting either this id or the navigation property
        /// leaves the other unchanged in this class.
        /// </summary>
        public virtual Guid ElementPalette_Id
        {
            get => this.elementPalette_Id; set
            {
                if (EqualityComparer<Guid>.Default.Equals(this.elementPalette_Id, value))
                {
                    return;
                }
                this.elementPalette_Id = value;
                RaisePropertyChanged(nameof(ElementPalette_Id));
            }
        }

        [ForeignKey(nameof(ElementPalette_Id))]
        public virtual ElementPalette ElementPalette
        {
            get => this.elementPalette; set
            {
                // object.Equals treats two nulls as equal and otherwise uses the palette type's
                // own Equals, so an equal but distinct palette instance is not stored.
                if (object.Equals(this.elementPalette, value))
                {
                    return;
                }
                this.elementPalette = value;
                RaisePropertyChanged(nameof(ElementPalette));
            }
        }

        /// <summary>
        /// Foreign key column for CategoryPalette. As with the element palette, the id and the
        /// navigation property are not synchronised here.
        /// </summary>
        public virtual Guid CategoryPalette_Id
        {
            get => this.categoryPalette_Id; set
            {
                if (EqualityComparer<Guid>.Default.Equals(this.categoryPalette_Id, value))
                {
                    return;
                }
                this.categoryPalette_Id = value;
                RaisePropertyChanged(nameof(CategoryPalette_Id));
            }
        }

        [ForeignKey(nameof(CategoryPalette_Id))]
        public virtual Palette CategoryPalette
        {
            get => this.categoryPalette; set
            {
                if (object.Equals(this.categoryPalette, value))
                {
                    return;
                }
                this.categoryPalette = value;
                RaisePropertyChanged(nameof(CategoryPalette));
            }
        }

        /// <summary>
        /// RuleSetValidation checks this list. The setter is protected, so outside code changes the
        /// list in place, and such changes raise no notification.
        /// </summary>
        [CustomValidation(typeof(Recipe), nameof(RuleSetValidation))]
        public virtual List<RuleSet> RuleSets
        {
            get => this.ruleSets;
            protected set
            {
                if (object.Equals(this.ruleSets, value))
                {
                    return;
                }
                this.ruleSets = value;
                // SolidSolutionsOverridden and PossibleRecipeConfigurations are both computed from
                // RuleSets, so replacing the list also notifies listeners of them.
                RaisePropertyChanged(nameof(SolidSolutionsOverridden));
                RaisePropertyChanged(nameof(PossibleRecipeConfigurations));
                RaisePropertyChanged(nameof(RuleSets));
            }
        }

        /// <summary>
        /// A solid solution as it appears in this recipe. It holds the global definition, the end
        /// members actually present, whether any of those is a trace mineral, and whether every
        /// theoretical end member is present. Instances are immutable and can only be created
        /// inside this assembly.
        /// </summary>
        public class RecipeSolidSolution
        {
            internal RecipeSolidSolution(SolidSolution ss, List<Mineral> mineralsInRecipe, bool isSolidSolutionTrace, bool areAllTheoreticalEndMembersPresent)
            {
                this.SolidSolution = ss;
                this.Minerals = mineralsInRecipe;
                this.IsTrace = isSolidSolutionTrace;
                this.AreAllTheoreticalEndMembersPresent = areAllTheoreticalEndMembersPresent;
            }

            public SolidSolution SolidSolution { get; }

            public List<Mineral> Minerals { get; }

            public bool IsTrace { get; }

            public bool AreAllTheoreticalEndMembersPresent { get; }
        }

        /// <summary>
        /// Solid solution as defined in the Recipe (after overriding with local definitions)
        /// </summary>
        public IDictionary<SolidSolutionName, RecipeSolidSolution> GetRecipeSolidSolutions(IEnumerable<SolidSolution> globalSolidSolutionsDefined)
        {
            // The first step returns two results. One is the series solid solutions with at least
            // two members present. The other is a map of every recipe mineral to its name and a
            // flag saying whether a series entry already covers it.
            var resultFromGettingSolidSolutionsWithTwoOrMoreEndMembers = GetSolidSolutionsWithTwoOrMoreEndMembers(globalSolidSolutionsDefined, this.RuleSets);

            var solidSolutionsInRecipe = resultFromGettingSolidSolutionsWithTwoOrMoreEndMembers.solidSolutionInRecipe;
            var allMineralsInRecipe = resultFromGettingSolidSolutionsWithTwoOrMoreEndMembers.allMineralsInRecipe;

            // Adds an entry to solidSolutionsInRecipe for each mineral still unflagged. It throws
            // if such a mineral lacks exactly one non-series solid solution that starts with it.
            AddMineralsNotExplicitlyInSolidSolution(globalSolidSolutionsDefined, solidSolutionsInRecipe, allMineralsInRecipe, this.RuleSets);

            // Runs after the single-mineral entries are added, so those entries can also be
            // removed when another entry contains their mineral. The result is a new dictionary.
            solidSolutionsInRecipe = RemovePartialSolidSolutionsThatAreSubsetsOfOtherSolidSolutions(solidSolutionsInRecipe);

            // First throws if the global list has no Unclassified solid solution, so callers must
            // always supply one.
            var unclassifiedSolidSolution = globalSolidSolutionsDefined.Where(ss => ss.NameTypeSafe == SolidSolutionName.Unclassified).First();

            // Added after subset removal, so the Unclassified entry is never removed as a subset.
            // It overwrites any existing entry under the same name and is never marked as trace.
            solidSolutionsInRecipe[unclassifiedSolidSolution.NameTypeSafe] = new RecipeSolidSolution(unclassifiedSolidSolution, unclassifiedSolidSolution.ListEndMembers, false, true);

            return solidSolutionsInRecipe;
        }

        /// <summary>
        /// Maps each solid solution listed by a recipe mineral to the recipe minerals that list it.
        /// For example, if minerals A and B both list SS1 and B also lists SS2, the result is SS1
        /// to [A, B] and SS2 to [B]. Grouping relies on SolidSolution equality.
        /// </summary>
        [Obsolete]
        private IDictionary<SolidSolution, List<Mineral>> SolidSolutionsOverridden => this.RuleSets.SelectMany(ruleSet => ruleSet.Mineral.ListSolidSolutions.Select(ss => Tuple.Create(ss, ruleSet.Mineral))).GroupBy(o => o.Item1).ToDictionary(o => o.Key, o => o.Select(p => p.Item2).ToList());
               
        /// <summary>
        /// Collects the system configuration of every spectrum of every recipe mineral. Distinct
        /// removes duplicates with SemConfigurationComparer before the HashSet is built with the
        /// default equality of ISemConfiguration.
        /// </summary>
        public ISet<ISemConfiguration> PossibleRecipeConfigurations => new HashSet<ISemConfiguration>(this.RuleSets.SelectMany(rs => rs.Mineral.ListSpectrum.Select(spectrum => spectrum.SystemConfig)).Distinct(new SemConfigurationComparer()).ToList());

        #region Spectral logic settings

        /// <summary>
        /// The bounds are inclusive and the value may be fractional. Required rejects null, so a
        /// cleared value fails validation. The constructor default is 0.8.
        /// </summary>
        [Range(0.0, 1.0,
            ErrorMessage = "Property Prefer Fewer Minerals/Pixel is invalid: the value is expected to be between 0 and 1")]
        [Required(ErrorMessage = "The value for property Prefer Fewer Minerals/Pixel is required")]
        public virtual float? PreferFewerMineralsPerPixel
        {
            get => this.preferFewerMineralsPerPixel; set
            {
                if (Nullable.Equals(this.preferFewerMineralsPerPixel, value))
                {
                    return;
                }
                this.preferFewerMineralsPerPixel = value;
                RaisePropertyChanged(nameof(PreferFewerMineralsPerPixel));
            }
        }

        /// <summary>
        /// Kept on a 0 to 100 scale, unlike the 0 to 1 scale of PreferFewerMineralsPerPixel. The
        /// constructor default is 80.
        /// </summary>
        [Range(0.0, 100.0,
            ErrorMessage = "Property Unclassified Spectral Match Threshold is invalid: the value is expected to be between 0 and 100")]
        [Required(ErrorMessage = "The value for property Unclassified Spectral Match Threshold is required")]
        public virtual float? UnclassifiedSpectralMatchThreshold
        {
            get => this.unclassifiedSpectralMatchThreshold; set
            {
                if (Nullable.Equals(this.unclassifiedSpectralMatchThreshold, value))
                {
                    return;
                }
                this.unclassifiedSpectralMatchThreshold = value;
                RaisePropertyChanged(nameof(UnclassifiedSpectralMatchThreshold));
            }
        }


        /// <summary>
        /// Validated on a 0 to 100 scale. The constructor default is 13.5.
        /// </summary>
        [Range(0.0, 100.0,
            ErrorMessage = "Property Oxygen Importance is invalid: the value is expected to be between 0 and 100")]
        [Required(ErrorMessage = "The value for property Oxygen Importance is required")]
        public virtual float? OxygenImportance
        {
            get => this.oxygenImportance;
            set
            {
                if (Nullable.Equals(this.oxygenImportance, value))
                {
                    return;
                }
                this.oxygenImportance = value;
                RaisePropertyChanged(nameof(OxygenImportance));
            }
        }

        /// <summary>
        /// The type is a non-nullable int, so Required can never fail and only the Range check can
        /// reject a value. The constructor default is 10000.
        /// </summary>
        [Required(ErrorMessage = "The value for property Long Acquisition Minimum Photons is required")]
        [Range(0.0, 1000000000.0,
            ErrorMessage =
                "Property Long Acquisition Minimum Photons is invalid: the value is expected to be between 0 and 1 billion")]
        public virtual int LongAcquisitionMinimumPhotons
        {
            get => this.longAcquisitionMinimumPhotons;
            set
            {
                if (this.longAcquisitionMinimumPhotons == value)
                {
                    return;
                }
                this.longAcquisitionMinimumPhotons = value;
                RaisePropertyChanged(nameof(LongAcquisitionMinimumPhotons));
            }
        }

        /// <summary>
        /// Validated on the same 0 to 100 scale as the unclassified threshold, from which the
        /// constructor copies its initial value.
        /// </summary>
        [Range(0.0, 100.0,
            ErrorMessage = "Property Long Acquisition Spectral Match Threshold is invalid: the value is expected to be between 0 and 100")]
        [Required(ErrorMessage = "The value for property Long Acquisition Spectral Match Threshold is required")]
        public virtual float? LongAcquisitionSpectralMatchThreshold
        {
            get => this.longAcquisitionSpectralMatchThreshold;
            set
            {
                if (Nullable.Equals(this.longAcquisitionSpectralMatchThreshold, value))
                {
                    return;
                }
                this.longAcquisitionSpectralMatchThreshold = value;
                RaisePropertyChanged(nameof(LongAcquisitionSpectralMatchThreshold));
            }
        }

        #endregion

        #region Phase reconstruction settings

        /// <summary>
        /// Only the whole numbers 1, 2 and 3 pass validation. The constructor default is 2.
        /// </summary>
        [Range(1, 3,
            ErrorMessage = "Property Minerals per pixel is invalid: the value is expected to be between 1 and 3")]
        [Required(ErrorMessage = "The value for property Minerals per pixel is required")]
        public virtual int MineralsPerPixel
        {
            get => this.mineralsPerPixel;
            set
            {
                if (this.mineralsPerPixel == value)
                {
                    return;
                }
                this.mineralsPerPixel = value;
                RaisePropertyChanged(nameof(MineralsPerPixel));
            }
        }
        /// <summary>
        /// Validated on a 0 to 100 scale. The constructor default is 10.
        /// </summary>
        [Range(0.0, 100.0,
            ErrorMessage =
                "Property Minimum Mineral Concentration is invalid: the value is expected to be between 0 and 100")]
        [Required(ErrorMessage = "The value for property Minimum Mineral Concentration is required")]
        public virtual float? MinimumMineralConcentration
        {
            get => this.minimumMineralConcentration;
            set
            {
                if (Nullable.Equals(this.minimumMineralConcentration, value))
                {
                    return;
                }
                this.minimumMineralConcentration = value;
                RaisePropertyChanged(nameof(MinimumMineralConcentration));
            }
        }
        
        /// <summary>
        /// Has no validation attributes. The constructor sets it to true, and the parameterless
        /// constructor leaves it false.
        /// </summary>
        public virtual bool GlobalMineralListReduction
        {
            get => this.globalMineralListReduction;
            set
            {
                if (this.globalMineralListReduction == value)
                {
                    return;
                }
                this.globalMineralListReduction = value;
                RaisePropertyChanged(nameof(GlobalMineralListReduction));
            }
        }

        /// <summary>
        /// Validated on a 0 to 100 scale and required. The constructor default is 0.01.
        /// </summary>
        [Range(0.0, 100.0, ErrorMessage = "Property Minimum Bulk Concentration is invalid: the value is expected to be between 0 and 100"), Required(ErrorMessage = "The value for property Minimum Bulk Concentration is required")]
        public virtual float? GlobalMinBulkConcentration { get => this.globalMinBulkConcentration; set { if (Nullable.Equals(this.globalMinBulkConcentration, value)) { return; } this.globalMinBulkConcentration = value; RaisePropertyChanged(nameof(GlobalMinBulkConcentration)); } }
        #endregion

        #region Range Density

        /// <summary>
        /// Stored in the OrganicsDensity column, which matches the OrganicsColour column used by
        /// Range2ColourString. Values from 0 to 23 inclusive pass validation.
        /// </summary>
        [Range(0.0, 23.0, ErrorMessage = "Property Range 2 Density is invalid: the value is expected to be between 0 and 23"), Column("OrganicsDensity"), Required(ErrorMessage = "The value for property Range 2 Density is required")]
        public virtual double? Range2Density { get => this.range2Density; set { if (Nullable.Equals(this.range2Density, value)) { return; } this.range2Density = value; RaisePropertyChanged(nameof(Range2Density)); } }
        /// <summary>
        /// Stored in the PorosityDensity column, the pair of the PorosityColour column used by
        /// Range1ColourString. Values from 0 to 23 inclusive pass validation, and the default is 1.
        /// </summary>
        [Range(0.0, 23.0, ErrorMessage = "Property Range 1 Density is invalid: the value is expected to be between 0 and 23"), Required(ErrorMessage = "The value for property Range 1 Density is required"), Column("PorosityDensity")]
        public virtual double? Range1Density { get => this.range1Density; set { if (Nullable.Equals(this.range1Density, value)) { return; } this.range1Density = value; RaisePropertyChanged(nameof(Range1Density)); } }
        #endregion

        /// <summary>
        /// Whether pixels whose X-ray spectrum holds fewer photons than LowCountPhotonThreshold are
        /// left unclassified. No column holds it: off unless set.
        /// </summary>
        [NotMapped]
        public bool RemoveLowCountXrays
        {
            get => this.removeLowCountXrays;
            set
            {
                if (this.removeLowCountXrays == value)
                {
                    return;
                }
                this.removeLowCountXrays = value;
                RaisePropertyChanged(nameof(RemoveLowCountXrays));
            }
        }
        private bool removeLowCountXrays;

        /// <summary>
        /// Not mapped to a column, so it is 0 on every new instance until it is set.
        /// </summary>
        [NotMapped]
        public double LowCountPhotonThreshold
        {
            get => this.lowCountPhotonThreshold;
            set
            {
                // double.Equals treats NaN as equal to NaN, so assigning NaN again raises no
                // notification, while 0.0 and -0.0 compare equal.
                if (this.lowCountPhotonThreshold.Equals(value))
                {
                    return;
                }
                this.lowCountPhotonThreshold = value;
                RaisePropertyChanged(nameof(LowCountPhotonThreshold));
            }
        }
        private double lowCountPhotonThreshold;

        #region Range Colours

        /// <summary>
        /// A null string reads as transparent. Any other string goes through ColorConverter, which
        /// throws if the text is not a colour it can parse.
        /// </summary>
        [NotMapped]
        public System.Windows.Media.Color Range1Colour
        {
            get => this.Range1ColourString == null
                ? System.Drawing.Color.Transparent.FromWinformsColour()
                : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(this.Range1ColourString);
            set
            {
                // The comparison is with the parsed current colour, not the stored text. So a
                // colour that is equal but differently spelt does not rewrite the string.
                if (EqualityComparer<System.Windows.Media.Color>.Default.Equals(this.Range1Colour, value))
                {
                    return;
                }
                // Writing through the string property raises notifications for both Range1Colour
                // and Range1ColourString before the next line raises Range1Colour again.
                this.Range1ColourString = value.ToHexString();
                RaisePropertyChanged(nameof(Range1Colour));
            }
        }

        [NotMapped]
        public System.Windows.Media.Color Range2Colour
        {
            get => this.Range2ColourString == null
                ? System.Drawing.Color.Transparent.FromWinformsColour()
                : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(this.Range2ColourString);
            set
            {
                if (EqualityComparer<System.Windows.Media.Color>.Default.Equals(this.Range2Colour, value))
                {
                    return;
                }
                this.Range2ColourString = value.ToHexString();
                RaisePropertyChanged(nameof(Range2Colour));
            }
        }

        /// <summary>
        /// Protected and mapped to the PorosityColour column. It is the stored form behind
        /// Range1Colour, which is why its setter also notifies Range1Colour.
        /// </summary>
        [Column("PorosityColour")]
        protected virtual string Range1ColourString
        {
            get => this.range1ColourString;
            set
            {
                if (string.Equals(this.range1ColourString, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.range1ColourString = value;
                RaisePropertyChanged(nameof(Range1Colour));
                RaisePropertyChanged(nameof(Range1ColourString));
            }
        }

        /// <summary>
        /// Protected and mapped to the OrganicsColour column, and the stored form behind
        /// Range2Colour.
        /// </summary>
        [Column("OrganicsColour")]
        protected virtual string Range2ColourString
        {
            get => this.range2ColourString;
            set
            {
                if (string.Equals(this.range2ColourString, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.range2ColourString = value;
                RaisePropertyChanged(nameof(Range2Colour));
                RaisePropertyChanged(nameof(Range2ColourString));
            }
        }

        #endregion

        #region Unclassified settings

        /// <summary>
        /// Unlike the two range densities, this value has no Range or Required attribute, so null
        /// and any number pass validation.
        /// </summary>
        public virtual double? UnclassifiedDensity
        {
            get => this.unclassifiedDensity; set
            {
                if (Nullable.Equals(this.unclassifiedDensity, value))
                {
                    return;
                }
                this.unclassifiedDensity = value;
                RaisePropertyChanged(nameof(UnclassifiedDensity));
            }
        }

        [NotMapped]
        public System.Windows.Media.Color UnclassifiedColour
        {
            // Reads the colour in the same way as the range colours: a null string gives
            // transparent, and other text is parsed by ColorConverter.
            get => this.UnclassifiedColourString == null
                ? System.Drawing.Color.Transparent.FromWinformsColour()
                : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(this.UnclassifiedColourString);
            set
            {
                if (EqualityComparer<System.Windows.Media.Color>.Default.Equals(this.UnclassifiedColour, value))
                {
                    return;
                }
                this.UnclassifiedColourString = value.ToHexString();
                RaisePropertyChanged(nameof(UnclassifiedColour));
            }
        }

        /// <summary>
        /// The column is named with nameof(UnclassifiedColour), so the stored text sits in a column
        /// that carries the name of the unmapped Color property. The getter is public and the
        /// setter is protected.
        /// </summary>
        [Obsolete]
        [Column(nameof(UnclassifiedColour))]
        public virtual string UnclassifiedColourString
        {
            get => this.unclassifiedColourString;
            protected set
            {
                if (string.Equals(this.unclassifiedColourString, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.unclassifiedColourString = value;
                RaisePropertyChanged(nameof(UnclassifiedColour));
                RaisePropertyChanged(nameof(UnclassifiedColourString));
            }
        }
        #endregion

        #region Range Properties 

        /// <summary>
        /// Both range properties use the same validator. It reads both values from the recipe, so
        /// one clash produces an error on each property. Changing one type raises no notification
        /// for the other.
        /// </summary>
        [CustomValidation(typeof(Recipe), nameof(RangeTypeValidation))]
        public BseRangeType Range1Type
        {
            get => this.range1Type;
            set
            {
                if (this.range1Type == value)
                {
                    return;
                }
                this.range1Type = value;
                RaisePropertyChanged(nameof(Range1Type));
            }
        }

        [CustomValidation(typeof(Recipe), nameof(RangeTypeValidation))]
        public BseRangeType Range2Type
        {
            get => this.range2Type;
            set
            {
                if (this.range2Type == value)
                {
                    return;
                }
                this.range2Type = value;
                RaisePropertyChanged(nameof(Range2Type));
            }
        }
        #endregion

        public IList<Tuple<Mineral, MineralReferenceSpectrum>> GetMineralsAndSpectraForConfiguration(ISemConfiguration configuration)
        {
            // Forwards this recipe's rule sets to the static overload.
            return GetMineralsAndSpectraForConfiguration(RuleSets, configuration);
        }

        /// <summary>
        /// Returns one pair per rule set, in list order. The second item is the mineral's spectrum
        /// whose system configuration is identical to the given one, or null if there is none.
        /// SingleOrDefault throws if a mineral has two such spectra.
        /// </summary>
        public static IList<Tuple<Mineral, MineralReferenceSpectrum>> GetMineralsAndSpectraForConfiguration(List<RuleSet> ruleSets, ISemConfiguration configuration)
        {
            return ruleSets
                .Select(ruleSet => Tuple.Create(ruleSet.Mineral, ruleSet.Mineral.ListSpectrum.SingleOrDefault(s => s.SystemConfig.IsIdenticalTo(configuration))))
                .ToList();
        }

        private IList<Tuple<Mineral, MineralReferenceSpectrum>> GetSyntheticMineralsAndSpectraForConfiguration(ISemConfiguration configuration)
        {
            // A null spectrum marks a mineral that has no measured spectrum for this
            // configuration, which the warnings call synthetic. The result is sorted by mineral
            // Position.
            return this.GetMineralsAndSpectraForConfiguration(configuration)
                 .Where(m => m.Item2 == null)
                 .OrderBy(m => m.Item1.Position)
                 .ToList();
        }

        /// <summary>
        /// Groups minerals that have a spectrum by a Guid computed from the spectrum contents, and
        /// keeps only groups with more than one member. For example, A at position 1 and C at
        /// position 3 with identical spectra give one entry that maps the Guid to [A, C].
        /// </summary>
        private IDictionary<Guid, List<string>> GetDuplicateNonSyntheticMineralsAndSpectraForConfiguration(ISemConfiguration configuration)
        {
            return this.GetMineralsAndSpectraForConfiguration(configuration)
                            .Where(m => m.Item2 != null)
                            .Select(m => new
                            {
                                Mineral = m.Item1,
                                SpectrumChannelGuidHash = SpectrumChannelGuidFactory.CreateGuidFromContents(m.Item2)
                            })
                            .GroupBy(n => n.SpectrumChannelGuidHash)
                            .Where(n => n.Count() > 1)
                            .ToDictionary(n => n.Key, n => n.OrderBy(m => m.Mineral.Position).Select(m => m.Mineral.Name).ToList());
        }

        private IDictionary<string, List<string>> GetDuplicateSyntheticMineralsAndSpectraForConfiguration(ISemConfiguration configuration)
        {
            // Does the same for minerals without a spectrum, grouping by a chemistry key computed
            // from the mineral. Each returned list is ordered by Position, which is the order the
            // duplicate warnings depend on.
            return this.GetMineralsAndSpectraForConfiguration(configuration)
                .Where(m => m.Item2 == null)
                .Select(m => new
                {
                    Mineral = m.Item1,
                    ChemistryHash = SpectrumChannelGuidFactory.CreateGuidChemistry(m.Item1)
                })
                .GroupBy(n => n.ChemistryHash)
                .Where(n => n.Count() > 1)
                .ToDictionary(n => n.Key, n => n.OrderBy(m => m.Mineral.Position).Select(m => m.Mineral.Name).ToList());
        }

        #region Validation
        /// <summary>
        /// With includeMineralValidation, every mineral's Validate runs before the recipe's own
        /// validation. If base.Validate returns, the result is always Success, so validation
        /// details come from GetErrorsAndWarnings.
        /// </summary>
        public ValidationMessage Validate(ISemConfiguration semConfiguration = null, bool includeMineralValidation = false)
        {
            if (includeMineralValidation)
            {
                this.RuleSets.ForEach(x => x.Mineral.Validate());
            }

            base.Validate();

            return ValidationMessage.Success;
        }

        public override IEnumerable<ValidationMessage> GetErrorsAndWarnings()
        {
            // Combines the recipe's own messages with the messages of each rule set, in RuleSets
            // order.
            return base.GetErrorsAndWarnings()
                    .Concat(this.RuleSets.SelectMany(x => x.GetErrorsAndWarnings()));
        }

        private static string GetMemberName<T>(System.Linq.Expressions.Expression<Func<T>> f)
        {
            // Returns the member named in the lambda. For example, () => instance.RuleSets gives
            // "RuleSets", which the messages use as their member name.
            return f.GetMemberInfo().Name;
        }

        private static IEnumerable<ValidationMessage> ValidateDuplicateNameOnMinerals(Recipe instance, IEnumerable<Mineral> minerals)
        {
            // Names are compared with default string equality, which is case-sensitive. Three
            // minerals named Quartz produce a single error, not one per copy.
            return minerals.GroupBy(min => min.Name)
                .Where(group => group.Count() > 1)
                .Select(x => new ValidationMessage(MessageType.Error, instance, GetMemberName(() => instance.RuleSets), $"The Recipe includes multiple minerals with the same name: {x.Key}."));
        }

        private static IEnumerable<ValidationMessage> ValidateDuplicateNameOnSolutionSolutions(Recipe instance, IEnumerable<SolidSolution> solidSolutions)
        {
            var validations = new List<ValidationMessage>();

            // Series solid solutions are grouped apart from non-series ones, so a series and a
            // non-series solid solution may share a name without an error. Only a repeat within
            // one kind is reported.
            validations.AddRange(solidSolutions
                .Where(ss => ss.Series)
                .GroupBy(ss => ss.Name)
                .Where(group => group.Count() > 1)
                .Select(x => new ValidationMessage(MessageType.Error, instance, GetMemberName(() => instance.RuleSets), $"The Recipe includes multiple solid solutions with the same name: {x.Key}.")));

            validations.AddRange(solidSolutions
                .Where(ss => !ss.Series)
                .GroupBy(ss => ss.Name)
                .Where(group => group.Count() > 1)
                .Select(x => new ValidationMessage(MessageType.Error, instance, GetMemberName(() => instance.RuleSets), $"The Recipe has multiple solid solutions with the same name: {x.Key}.")));

            return validations;
        }

        private static IEnumerable<ValidationMessage> ValidateMissingMineralsInSolidSolutions(IDictionary<SolidSolution, List<Mineral>> solidSolutions, IEnumerable<Mineral> minerals)
        {
            // A warning is raised for each solid solution with at least one end member missing
            // from the recipe's minerals, and it lists the missing names in Position order.
            // Membership uses the Mineral type's equality.
            return solidSolutions.Keys
                .Where(ss => ss.ListEndMembers.Where(endMember => !minerals.Contains(endMember)).Any())
                .Select(solidSolution => new ValidationMessage(MessageType.Warning,
                                                               solidSolution,
                                                               "Solid solution",
                                                               $"The solid solution {solidSolution.Name} refers to the following minerals that are not available in the Recipe:" +
                                                               $" {solidSolution.ListEndMembers.Where(endMember => !minerals.Contains(endMember)).OrderBy(m=> m.Position).Select(m => m.Name).MakeHumanReadableList()}"));
        }

        /// <summary>
        /// The value passed in is not used. Both types are read from the recipe, and a context
        /// holding anything else causes an ArgumentException.
        /// </summary>
        public static ValidationResult RangeTypeValidation(BseRangeType rangeType, ValidationContext context)
        {
            var instance = context.ObjectInstance as Recipe;
            if (instance == null)
            {
                throw new ArgumentException("Expected context object to be a recipe");
            }

            // Equal types are an error unless both are Unused. For example, Background with
            // Background fails, Unused with Unused passes, and Background with Unused passes.
            if (instance.Range1Type == instance.Range2Type && instance.Range1Type != BseRangeType.Unused)
            {
                var message = new ValidationMessage(MessageType.Error,
                                                    instance,
                                                    "bse range",
                                                    "Both BSE ranges cannot be of the same type");

                return new AggregateValidationResult(new[] { message });
            }

            return ValidationResult.Success;
        }

        /// <summary>
        /// Runs for the RuleSets property. It collects errors and warnings across several checks
        /// and returns a single AggregateValidationResult if any check produced a message.
        /// </summary>
        public static ValidationResult RuleSetValidation(List<RuleSet> ruleSets, ValidationContext context)
        {
            var validations = new List<ValidationMessage>();

            var instance = context.ObjectInstance as Recipe;
            if (instance == null)
            {
                throw new ArgumentException("Expected context object to be a recipe");
            }

            // Validations for minerals
            var minerals = ruleSets.Select(x => x.Mineral).ToList();

            // A null mineral or an empty list ends validation with one error, because the checks
            // below read each mineral's name, id and spectra.
            if (minerals.Contains(null) || !minerals.Any())
            {
                var message = "The recipe does not include any minerals.";
                validations.Add(new ValidationMessage(MessageType.Error, context.ObjectInstance, context.MemberName, message));
                return new AggregateValidationResult(validations);
            }

            var duplicateValidations = ValidateDuplicateNameOnMinerals(instance, minerals).ToList();
            validations.AddRange(duplicateValidations);

            // Checks only the solid solutions that the recipe's minerals list, through
            // SolidSolutionsOverridden, not the whole global set.
            var solidSolutionValidations = ValidateDuplicateNameOnSolutionSolutions(instance, instance.SolidSolutionsOverridden.Keys).ToList();
            validations.AddRange(solidSolutionValidations);

            // The checks that depend on configuration run only when the validation context can
            // supply an ISemConfigurationService. Without one, they are skipped.
            var configurationService = context.GetService(typeof(ISemConfigurationService)) as ISemConfigurationService;
            if (configurationService != null)
            {
                var configurations = configurationService.SupportedConfigurations().ToList();

                // Produces one warning per supported configuration for which at least one recipe
                // mineral has no measured spectrum.
                validations.AddRange(configurations
                    .Where(sysConf => instance.ContainsSyntheticMinerals(sysConf))
                    .Select(sysConf => new ValidationMessage(
                        MessageType.Warning,
                        sysConf,
                        "synthetic spectra",
                        instance.BuildSyntheticSpectrumWarningMessage(sysConf))));

                // Produces one warning per configuration where two or more minerals have spectra
                // with identical contents.
                validations.AddRange(configurations
                    .Select(sysConf => new
                    {
                        SystemConfiguration = sysConf,
                        DuplicateMineralGuids = instance.GetDuplicateNonSyntheticMineralsAndSpectraForConfiguration(sysConf)
                    })
                    .Where(o => o.DuplicateMineralGuids.Any())
                    .Select(duplicateMinerals => new ValidationMessage(
                        MessageType.Warning,
                        duplicateMinerals.SystemConfiguration,
                        "Duplicate Mineral Spectra",
                        instance.BuildWarningForDuplicateMineralSpectra(duplicateMinerals.DuplicateMineralGuids, "Found minerals with duplicate spectra"))));

                // Produces one warning per configuration where two or more minerals without
                // spectra share the same chemistry key.
                validations.AddRange(configurations
                    .Select(sysConf => new
                    {
                        SystemConfiguration = sysConf,
                        DuplicateMineralChemistries = instance.GetDuplicateSyntheticMineralsAndSpectraForConfiguration(sysConf)
                    })
                    .Where(o => o.DuplicateMineralChemistries.Any())
                    .Select(duplicateMinerals => new ValidationMessage(
                        MessageType.Warning,
                        duplicateMinerals.SystemConfiguration,
                        "Duplicate Synthetic Minerals",
                        instance.BuildWarningForDuplicateMineralSpectra(duplicateMinerals.DuplicateMineralChemistries, "Found synthetic minerals with identical chemistry"))));
            }

            var missingSolidSolutionMineralsValidations = ValidateMissingMineralsInSolidSolutions(instance.SolidSolutionsOverridden, minerals).ToList();
            validations.AddRange(missingSolidSolutionMineralsValidations);

            // Warnings count as messages too, so a recipe with only warnings still returns an
            // AggregateValidationResult and not Success.
            if (validations.Any())
            {
                return new AggregateValidationResult(validations);
            }

            return ValidationResult.Success;
        }

        private string BuildWarningForDuplicateMineralSpectra<T>(IDictionary<T, List<string>> duplicateMinerals, string warningMessage)
        {
            // Joins one bracketed part per group of duplicates after the given prefix. The key
            // type is generic so that both the Guid and the string groupings can use it.
            return $"{warningMessage}: {duplicateMinerals.Select(kvp => this.BuildDuplicateStringWarningForSingleMineral(kvp.Value)).MakeHumanReadableList()}";
        }

        private string BuildDuplicateStringWarningForSingleMineral(List<string> mineralNamesOfDuplicateSpectra)
        {
            // Names arrive in Position order, so in both branches the message says the
            // lowest-positioned mineral is kept. With three names A, B and C, all but A are
            // ignored. With two names A and B, B is ignored.
            if (mineralNamesOfDuplicateSpectra.Count > 2)
            {
                return $"({mineralNamesOfDuplicateSpectra.MakeHumanReadableList()} - all but {mineralNamesOfDuplicateSpectra.First()} will be ignored)";
            }
            return $"({mineralNamesOfDuplicateSpectra.MakeHumanReadableList()} - {mineralNamesOfDuplicateSpectra.Last()} will be ignored)";
        }

        private string BuildSyntheticSpectrumWarningMessage(ISemConfiguration sysConf)
        {
            List<string> mineralNamesUsingSynthetic = GetSyntheticMineralsAndSpectraForConfiguration(sysConf).Select(m => m.Item1.Name).ToList();
            // Long lists are shortened. For five synthetic minerals, the message gives the count
            // of 5 and names only the first three by Position.
            if (mineralNamesUsingSynthetic.Count > 3)
            {
                return $"There are {mineralNamesUsingSynthetic.Count} minerals that will use synthetic spectra for this system configuration (e.g {mineralNamesUsingSynthetic.Take(3).MakeHumanReadableList()})";
            }

            return $"The following minerals will use synthetic spectra for this system configuration: {mineralNamesUsingSynthetic.MakeHumanReadableList()}";
        }

        public bool ContainsSyntheticMinerals(ISemConfiguration configuration)
        {
            // True when at least one recipe mineral lacks a spectrum for the configuration.
            return this.GetSyntheticMineralsAndSpectraForConfiguration(configuration).Any();
        }
        #endregion

        /// <summary>
        /// Removes any entry whose minerals all appear in another entry. For example, with SS1
        /// holding A, B and C and SS2 holding A and B, SS2 is removed. The input is not changed and
        /// a new dictionary is returned.
        /// </summary>
        private static Dictionary<SolidSolutionName, RecipeSolidSolution> RemovePartialSolidSolutionsThatAreSubsetsOfOtherSolidSolutions(IReadOnlyDictionary<SolidSolutionName, RecipeSolidSolution> solidSolutionsInRecipe)
        {
            var initialSolidSolutions = solidSolutionsInRecipe.Keys.ToList();

            // Holds indexes into initialSolidSolutions. Marked entries stop taking part, so when
            // two entries have the same minerals, only the one that comes later in key order is
            // removed.
            var solidSolutionsToDelete = new HashSet<int>();

            for (var ss = 0; ss < initialSolidSolutions.Count; ss++)
            {
                var solidSolution = initialSolidSolutions[ss];

                // The outer index is the possible enclosing entry and the inner index is the
                // possible subset. Each pair is checked once in each direction.
                for (int otherSolidSolutionIndex = 0; otherSolidSolutionIndex < initialSolidSolutions.Count; otherSolidSolutionIndex++)
                {
                    // The deletion check looks at both the other index and ss. An entry already
                    // marked for deletion does not act as the enclosing solution.
                    if (ss != otherSolidSolutionIndex &&
                        !solidSolutionsToDelete.Contains(ss) &&
                        !solidSolutionsToDelete.Contains(otherSolidSolutionIndex) &&
                        AreAllSolidSolutionEndMembersPartOfOtherSolidSolution(initialSolidSolutions[otherSolidSolutionIndex], solidSolution, solidSolutionsInRecipe))
                    {
                        solidSolutionsToDelete.Add(otherSolidSolutionIndex);
                    }
                }
            }

            var solidSolutionsToDeleteSet = solidSolutionsToDelete
                .Select(i => initialSolidSolutions[i])
                .ToList();

            // Except compares by SolidSolutionName, and the kept entries keep their original
            // RecipeSolidSolution values.
            return initialSolidSolutions
                .Except(solidSolutionsToDeleteSet)
                .ToList()
                .ToDictionary(s => s, s => solidSolutionsInRecipe[s]);
        }

        private static bool AreAllSolidSolutionEndMembersPartOfOtherSolidSolution(SolidSolutionName possibleSubsetSolidSolution, SolidSolutionName possibleEnclosingSolidSolution, IReadOnlyDictionary<SolidSolutionName, RecipeSolidSolution> solidSolutionsInRecipe)
        {
            // True when every mineral id of the possible subset is among the ids of the possible
            // enclosing entry. A subset with no minerals is always contained.
            var mineralIds = solidSolutionsInRecipe[possibleEnclosingSolidSolution].Minerals.Select(mineral => mineral.Id).ToHashSet();
            return !solidSolutionsInRecipe[possibleSubsetSolidSolution].Minerals
                .Select(mineral => mineral.Id)
                .Where(mineralId => !mineralIds.Contains(mineralId))
                .ToList().Any();
        }

        /// <summary>
        /// Figures out which solid solutions are instantiated in the recipe
        /// </summary>
        private static (Dictionary<SolidSolutionName, RecipeSolidSolution> solidSolutionInRecipe, Dictionary<MineralId, Tuple<string, bool>> allMineralsInRecipe) GetSolidSolutionsWithTwoOrMoreEndMembers(IEnumerable<SolidSolution> globalSolidSolutionsDefined, List<RuleSet> ruleSets)
        {
            // ToDictionary throws if two rule sets hold minerals with the same id, so a mineral
            // may appear only once in a recipe.
            var mineralIdsInRecipeWithName = ruleSets.ToDictionary(x => x.Mineral.Id, x => x.Mineral.Name);

            var solidSolutionInRecipe = new Dictionary<SolidSolutionName, RecipeSolidSolution>();

            // This helps keep track of which minerals from the recipe have been "instantiated" as part of solid solutions
            // After we look at every solid solution we ensure that every mineral in the recipe has been instantiated (see AddMineralsNotExplicitlyInSolidSolution)
            var allMineralsInRecipe = mineralIdsInRecipeWithName.ToDictionary(m => m.Key, m => Tuple.Create(m.Value, false));

            // Only series solid solutions are considered here. Non-series ones are handled per
            // mineral in AddMineralsNotExplicitlyInSolidSolution.
            foreach (var solidSolution in globalSolidSolutionsDefined.Where(ss => ss.Series))
            {
                var mineralIdsInSolidSolution = new HashSet<MineralId>(solidSolution.ListEndMembers.Select(mineral => mineral.Id));

                var endMembersForSolidSolutionInRecipe = mineralIdsInSolidSolution
                    .Where(m => allMineralsInRecipe.ContainsKey(m))
                    .ToList();

                // A series needs at least two of its end members in the recipe. A series with only
                // one present leaves that mineral unflagged, so it later gets its own entry.
                if (endMembersForSolidSolutionInRecipe.Count >= 2)
                {
                    // Compares every theoretical end member id with the recipe. For example, two
                    // of three present gives false.
                    var areAllTheoreticalEndMembersPresent = mineralIdsInSolidSolution.All(allMineralsInRecipe.ContainsKey);

                    // The whole series is treated as trace if any present end member's rule set is
                    // marked TraceMineral.
                    var isTraceSolidSolution = ruleSets
                        .Where(r => mineralIdsInSolidSolution.Contains(r.Mineral.Id))
                        .ToList()
                        .Any(r => r.TraceMineral);

                    // Keeps the end members in their order in the global definition and drops
                    // those missing from the recipe.
                    var minerals = solidSolution.ListEndMembers.Where(m => endMembersForSolidSolutionInRecipe.Contains(m.Id)).ToList();

                    // Keyed by name, so a later series with the same name replaces an earlier one.
                    solidSolutionInRecipe[solidSolution.NameTypeSafe] = new RecipeSolidSolution(solidSolution, minerals, isTraceSolidSolution, areAllTheoreticalEndMembersPresent);

                    // Flags the present end members as covered, so they do not also get their own
                    // entry in the next step.
                    mineralIdsInSolidSolution.Where(allMineralsInRecipe.ContainsKey).ToList().ForEach(m => allMineralsInRecipe[m] = Tuple.Create(allMineralsInRecipe[m].Item1, true));
                }
            }

            return (solidSolutionInRecipe, allMineralsInRecipe);
        }

        private static void AddMineralsNotExplicitlyInSolidSolution(IEnumerable<SolidSolution> globalSolidSolutionsDefined, Dictionary<SolidSolutionName, RecipeSolidSolution> solidSolutionsInRecipe, Dictionary<MineralId, Tuple<string, bool>> allMineralsInRecipe, List<RuleSet> ruleSets)
        {
            // Gathers the recipe minerals that no series entry covered, mapping each id to its
            // name for the error message.
            var mineralIdsToAddToTheirOwnSolidSolution = allMineralsInRecipe.Where(m => !m.Value.Item2).ToDictionary(m => m.Key, m => m.Value.Item1);

            foreach (var mineralIdToInstantiate in mineralIdsToAddToTheirOwnSolidSolution)
            {
                var mineralId = mineralIdToInstantiate.Key;
                // Matches non-series solid solutions whose first end member is this mineral. Solid
                // solutions with no end members are skipped to avoid an index error.
                var solidSolutionsForMineral = globalSolidSolutionsDefined.Where(ss => !ss.Series).Where(ss => ss.ListEndMembers.Any() && ss.ListEndMembers[0].Id == mineralId).ToList();

                // The check requires exactly one match, so both zero matches and two or more
                // matches throw.
                if (solidSolutionsForMineral.Count != 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(globalSolidSolutionsDefined), $"Expected to find at least 1 solid solution per mineral variety - you supplied {solidSolutionsForMineral.Count} for mineral {mineralIdToInstantiate.Value}");
                }

                var isTraceSolidSolution = ruleSets.Where(r => mineralId == r.Mineral.Id).Any(r => r.TraceMineral);

                var solidSolution = solidSolutionsForMineral.First();
                
                // Uses every end member of the definition and marks all theoretical end members as
                // present. Trace follows the mineral's own rule set.
                solidSolutionsInRecipe[solidSolution.NameTypeSafe] = new RecipeSolidSolution(solidSolution, solidSolution.ListEndMembers, isTraceSolidSolution, true);
            }
        }
    }
}
