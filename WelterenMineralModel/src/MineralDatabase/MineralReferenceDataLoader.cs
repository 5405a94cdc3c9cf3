/*
 * Loads one recipe from the mineral reference database context and builds from it everything the
 * classifiers and the mineral and element databases need. That covers element reference spectra,
 * one spectrum per mineral (synthesised where none is stored), database entries with colours and
 * properties, solid solution specifications and compositional ranges, and element-substitution
 * variations. The loader only creates a MineralReferenceDataImpl, whose constructor does all the
 * work in a fixed order and stops at the first failure it detects, leaving a message in
 * ValidationError instead of throwing. ApplyToAnalyzers and the Update methods then push the
 * results out, and each throws if ValidationError is set. Substitutions are computed by turning
 * mass-percent assays into atomic proportions, exchanging one element for another and turning the
 * result back into mass percent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using MathNet.Numerics.Statistics;
using Color = System.Drawing.Color;

namespace WelterenMineralModel.MineralDatabase
{
	/// <summary>
	/// Holds only the injected services and hands them to each new data object, so it keeps no
	/// per-recipe state between calls.
	/// </summary>
	public class MineralReferenceDataLoader : IMineralReferenceDataLoader
	{
		/// <summary>
		/// Atomic numbers left out of the elemental analyser's enabled set in ApplyToAnalyzers;
		/// every other atomic number the analyser reports is enabled.
		/// </summary>
		private static readonly List<uint> DisabledElements = new List<uint>{35u};

		private readonly IMineralCalculationService _mineralCalculationService;
		private readonly IElementSpectraService _elementSpectraService;
		private readonly INearbyMineralFinderService _nearbyMineralService;
		private readonly IPeakAlignmentResampler _peakAlignmentResampler;

		public MineralReferenceDataLoader(IMineralCalculationService mineralCalculationService, IElementSpectraService elementSpectraService, INearbyMineralFinderService nearbyMineralService, IPeakAlignmentResampler peakAlignmentResampler)
		{
			_mineralCalculationService = mineralCalculationService;
            _elementSpectraService = elementSpectraService;
            _nearbyMineralService = nearbyMineralService;
            _peakAlignmentResampler = peakAlignmentResampler;
		}

		/// <summary>
		/// Builds a new data object on each call. Load and validation problems are not thrown but
		/// reported through ValidationError on the result, so callers check it before applying the
		/// data.
		/// </summary>
		public IMineralReferenceData LoadRecipeAndComputeVariations(IMreDbContext databaseContext, RecipeId recipeId, ISemConfiguration semConfiguration)
		{
			return new MineralReferenceDataImpl(databaseContext, recipeId, semConfiguration, _mineralCalculationService, _elementSpectraService, _nearbyMineralService, _peakAlignmentResampler);
        }

		/// <summary>
		/// Solid solution as seen by one recipe: the trace flag comes from the recipe's own entry
		/// rather than from the shared definition.
		/// </summary>
		public class RecipeSolidSolution : ISolidSolution
		{
			public RecipeSolidSolution(ISolidSolution s)
			{
				ObjectCopier.CopyAllPropertiesTo(s, this);
			}

			/// <summary>
			/// Chains to the copying constructor first, so the recipe's IsTrace value is written
			/// after the copy and overrides whatever TraceMineral the copy produced.
			/// </summary>
			public RecipeSolidSolution(Recipe.RecipeSolidSolution r) : this(r.SolidSolution)
			{
				TraceMineral = r.IsTrace;
			}

			public string Name { get; set; }
			public SolidSolutionName NameTypeSafe { get; set; }
			public IReadOnlyList<MineralId> EndMembers { get; set; }
			public bool TraceMineral { get; set; }
			public Guid Id { get; set; }
			/// <summary>
			/// The argument is ignored; the answer is the flag captured for the recipe this object
			/// was built from.
			/// </summary>
			public bool IsTraceMineralForRecipe(RecipeId recipeId)
			{
				return TraceMineral;
			}

			public override string ToString()
			{
				// Needs EndMembers to be non-null, because it reads Count and enumerates the list.
				return string.Format("SS: {0}, Trace={1}, # End members={2}, End Members = {3}", Name, TraceMineral, EndMembers.Count, string.Join(",", EndMembers.Select(o => o.AsUniqueString).ToArray()));
			}
		}

		/// <summary>
		/// All loading happens in the constructor. The public properties stay null or default when
		/// loading stops early, and ThrowIfValidationFailed guards the methods that hand them on.
		/// </summary>
		public class MineralReferenceDataImpl : IMineralReferenceData
		{
			/// <summary>
			/// Atomic number that LoadElements requires in the element set; a configuration without
			/// this key is rejected.
			/// </summary>
			private const int Carbon = 6;

			private readonly IMineralCalculationService _mineralCalculationService;
			private readonly IElementSpectraService _elementSpectraService;
            private readonly INearbyMineralFinderService _nearbyMineralService;
			private readonly IPeakAlignmentResampler _spectrumResampler;
			/// <summary>
			/// Left null when the recipe is not found; ApplyToAnalyzers and UpdateMineralDatabase
			/// read it only after ThrowIfValidationFailed has passed.
			/// </summary>
			private readonly Recipe _recipeLoaded;

			/// <summary>
			/// Null means the load succeeded. Otherwise it holds the message of the step that
			/// stopped loading, or several messages joined when one step collects many.
			/// </summary>
			public string ValidationError { get; private set; }
			public IList<string> ValidationWarnings { get; private set; }

			public ISemConfiguration SemConfiguration { get; }

			public IReadOnlyList<MineralDatabaseVariation> MineralDatabaseVariations { get; private set; }
			public bool GlobalMineralListReduction { get; }
			public double GlobalMinBulkConcentration { get; }
			public IDictionary<int, ISpectrumForClassification<long>> ElementSpectra { get; private set; }
			public IReadOnlyDictionary<int, ISpectrum> ReferenceElementsFromDatabase { get; private set; }
			public IDictionary<MineralVariationIdStandard, ISpectrumForClassification<long>> MineralSpectra { get; private set; }
			public IEnumerable<SolidSolutionSpecification> SolidSolutionsForAnalyser { get; private set; }
			public IReadOnlyList<ISolidSolution> SolidSolutions { get; private set; }
			public IReadOnlyList<SolidSolutionCompositionalRangeDefinition> SolidSolutionCompositionalRanges { get; private set; }
			public IReadOnlyList<CompositionalRangeAssay> CompositionalRangeAssays { get; set; }
			public IReadOnlyList<SumSpectrumMetadata> SumSpectraMetadata { get; set; }
			public IEnumerable<ElementExchangeGroupVariation> ElementExchangeGroups { get; private set; }
			public IReadOnlyDictionary<int, ElementColour> ElementalColours { get; private set; }
			public IEnumerable<int> DefaultDisplayElementalColours { get; private set; }
			public string RecipeName { get; private set; }

			/// <summary>
			/// Maximum value per mineral property name: numeric properties use their descriptor's
			/// MaxRange, and boolean properties are given 1.0.
			/// </summary>
			private Dictionary<string, double> MaxCustomPropertyValues { get; set; }
			public Color UnclassifiedColour { get; set; }
			public double UnclassifiedDensity { get; set; }
			public SolidSolutionCompositionalRangeDefinition BackgroundMineralDefinition { get; private set; } 
			public double UnclassifiedSpectralMatchThreshold { get; }
			public double LowCountPhotonThreshold { get; }
			public bool RemoveLowCountXrays { get; }
			/// <summary>
			/// Median of the positive zero-peak count rates over all loaded element spectra, or 0.0
			/// when none is positive.
			/// </summary>
			public double ReferenceElementZeroPeakCountsPerSecond { get; private set; }

			public MineralReferenceDataImpl(IMreDbContext context, RecipeId recipeId, ISemConfiguration semConfiguration, IMineralCalculationService mineralCalculationService,
			                                IElementSpectraService elementSpectraService, INearbyMineralFinderService nearbyMineralService, IPeakAlignmentResampler spectrumResampler)
			{
				ValidationError = null;
				ValidationWarnings = new List<string>();
				SemConfiguration = semConfiguration;
				_mineralCalculationService = mineralCalculationService;
				_elementSpectraService = elementSpectraService;
				_nearbyMineralService = nearbyMineralService;
				_spectrumResampler = spectrumResampler;

				// When no recipe matches, every later step is skipped and only ValidationError and
				// ValidationWarnings are set.
				if (!LoadRecipeFromContext(context, recipeId, out _recipeLoaded))
				{
					ValidationError = $"The recipe {recipeId.AsGuid} cannot be loaded from the mineral reference database";
					return;
				}

				RecipeName = _recipeLoaded.Name;
				GlobalMineralListReduction = _recipeLoaded.GlobalMineralListReduction;
				// Missing recipe values for these two thresholds become 0.0.
				GlobalMinBulkConcentration = _recipeLoaded.GlobalMinBulkConcentration ?? 0.0;
				UnclassifiedSpectralMatchThreshold = _recipeLoaded.UnclassifiedSpectralMatchThreshold ?? 0.0;
				RemoveLowCountXrays = _recipeLoaded.RemoveLowCountXrays;
				LowCountPhotonThreshold = _recipeLoaded.LowCountPhotonThreshold;

				try
				{
					// Warnings are stored before errors are checked, so they remain available even
					// when validation errors stop the load.
					var validationResult = _recipeLoaded.Validate(SemConfiguration);
					ValidationWarnings = validationResult.GetAllMessages()
						.Where(x => x.Type == MessageType.Warning)
						.Select(y => y.Message).ToList();

					var validationErrors = validationResult.GetAllMessages().Where(x => x.Type == MessageType.Error).ToList();
					if (validationErrors.Any())
					{
						ValidationError = String.Join("\n", validationErrors.Select(y => y.Message));
						return;
					}

					// LoadElements, GenerateSyntheticMineralSpectra and the later helpers set
					// ValidationError themselves, so a false result or an error only needs a
					// return here.
					if (!LoadElements(context, SemConfiguration))
						return;

					// Each tuple pairs a mineral with its stored spectrum for this configuration,
					// or with null when there is none. The list must be materialised, because
					// GenerateSyntheticMineralSpectra replaces the null entries in place.
					var mineralsAndSpectraForClassification = _recipeLoaded.GetMineralsAndSpectraForConfiguration(SemConfiguration).ToList();
					if (!GenerateSyntheticMineralSpectra(mineralsAndSpectraForClassification, context))
						return;

					List<RuleSet> ruleSets = _recipeLoaded.RuleSets;
					// Copies each mineral's LongAcquisition flag from its rule set before
					// CreateDatabaseEntry reads it. Single throws when a mineral has no rule set
					// or more than one, and that exception is not caught by the handler below.
					foreach (var mineralsAndSpectrum in mineralsAndSpectraForClassification)
					{
						var mineral = mineralsAndSpectrum.Item1;
						var ruleSet = ruleSets.Single(rs => rs.Mineral == mineral);
						mineral.LongAcquisition = ruleSet.LongAcquisition;
					}

					// Keyed by atomic number, so two palette colours for the same element make
					// ToDictionary throw.
					ElementalColours = _recipeLoaded.ElementPalette.ElementColours.OrderBy(e => e.SortOrder).ToDictionary(c => c.AtomicNumber, c => c);
					// Deferred query: it is evaluated each time it is enumerated, in SortOrder,
					// keeping only the elements checked by default.
					DefaultDisplayElementalColours = _recipeLoaded.ElementPalette.ElementColours.OrderBy(el => el.SortOrder).Where(el => el.DefaultChecked).Select(el => el.AtomicNumber);
					var colourPalette = _recipeLoaded.CategoryPalette;

					// With no palette on the recipe, the database must hold exactly one palette;
					// Take(2) is enough to tell zero, one or several apart without loading them
					// all.
					if (colourPalette == null)
					{
						var palettesInDb = context.PalettesList.Include(p => p.ColorsCategoriesList.Select(c => c.Category)).Take(2).ToList();
						if (palettesInDb.Count != 1)
						{
							
							ValidationError = "The recipe doesn't specify a colour palette, and the database does not have a single default palette";
							return;
						}
						colourPalette = palettesInDb.Single();
					}

					// Entries are numbered in order of mineral Position. Entries are still
					// produced when an error is returned, but loading stops here.
					ValidationError = CreateMineralEntriesForStandardMinerals(mineralsAndSpectraForClassification, colourPalette, out IReadOnlyList<StandardMineralData> mineralEntriesForStandardMinerals);
					if (ValidationError != null)
					{
						return;
					}

					var solidSolutionsFromDb = LoadAllSolidSolutions(context);
					var mineralDatabaseSolidSolutions = _recipeLoaded.GetRecipeSolidSolutions(solidSolutionsFromDb);
					// For each recipe solid solution, collects the end-member ids and the standard
					// entries whose mineral is one of them. Each entry is created with trace false
					// and default state Enabled, then paired with its end-member list for
					// CreateSolidSolutionsForAnalyzer.
					var solidSolutionEntries = mineralDatabaseSolidSolutions.Select(solidSolution =>
					{
						var endMembersInSolidSolution = new HashSet<MineralId>(solidSolution.Value.Minerals.Select(m => m.Id));
						var mineralDatabaseEntries = mineralEntriesForStandardMinerals.Where(mes => endMembersInSolidSolution.Contains(mes.Mineral.Id)).Select(m => m.Entry).ToList();
						var traceMineral = false;
						var isTrace = solidSolution.Value.IsTrace;
						var solidSolutionDefaultState = SolidSolutionEntry.SolidSolutionDefaultState.Enabled;
						return new
						{
							SolidSolutionEntry = new SolidSolutionEntry(solidSolution.Value.SolidSolution.Id, solidSolution.Key, mineralDatabaseEntries, traceMineral, isTrace, solidSolutionDefaultState), 
							EndMembers = endMembersInSolidSolution
						};
					}).ToList()
					.Select(s => new KeyValuePair<SolidSolutionEntry, IReadOnlyList<MineralId>>(s.SolidSolutionEntry, s.EndMembers.ToList())).ToList();
				
					// The background definition is the compositional range stored under the empty
					// Guid; it stays null when the database has none.
					BackgroundMineralDefinition =
						context.SolidSolutionCompositionalRangeList.FirstOrDefault(c => c.Id == Guid.Empty);

					if (BackgroundMineralDefinition != null)
					{
						var unused = BackgroundMineralDefinition.CompositionalRanges.ToList();
					}
					
					// The porosity mineral gets no classification spectrum, but it stays in the
					// other lists. Keys are standard variation ids built from the species name, so
					// two minerals sharing a species make ToDictionary throw, and each spectrum
					// must be an XRaySpectrum for the cast.
					var mineralSpectra = mineralEntriesForStandardMinerals.Where(m => m.Mineral.Id.AsGuid != BusinessConstants.PorosityMineralId).ToDictionary(m => (MineralVariationIdStandard)m.EndPoint.Id, m => ((XRaySpectrum)m.Spectrum).SpectrumForClassification);
					MineralSpectra = mineralSpectra;
					// The lookup is keyed by mineral id, and every end member listed for a solid
					// solution is resolved through it.
					SolidSolutionsForAnalyser = CreateSolidSolutionsForAnalyzer(solidSolutionEntries, mineralEntriesForStandardMinerals.ToDictionary(m => m.Mineral.Id));

					// Item1 holds the new variations, Item2 their element-exchange groups, and
					// Item3 the standard variations that some substitution replaces.
					ValidationError = GetMineralSubstitutionVariations(mineralEntriesForStandardMinerals, out var mineralSubstitutionVariations);
					if (ValidationError != null)
					{
						return;
					}

					var loadedMineralDatabaseVariations = mineralSubstitutionVariations.Item1;
					ElementExchangeGroups = mineralSubstitutionVariations.Item2;
					var standardMineralsToRemove = mineralSubstitutionVariations.Item3;

					// Substitution variations come first, followed by the standard end points that
					// no substitution replaced.
					MineralDatabaseVariations = loadedMineralDatabaseVariations.Concat(
						mineralEntriesForStandardMinerals.Select(m => m.EndPoint).Where(e => !standardMineralsToRemove.Contains(e.Id))).ToList();

					// SolidSolutions must be set before the two compositional-range builders
					// below, because both read it.
					SolidSolutions = mineralDatabaseSolidSolutions.Select(kvp => new RecipeSolidSolution(kvp.Value)).ToList();
					var loadedSolidSolutionCompositionalRanges = LoadSolidSolutionCompositionalRanges(context);
					var loadedSolidSolutionCompositionalRangeDefinitions = ConstructSolidSolutionCompositionalRangeDefinitions(mineralEntriesForStandardMinerals, loadedSolidSolutionCompositionalRanges);
					var loadedSolidSolutionsWhereAllEndmembersPresentInRecipeReducedSeries = BuildSolidSolutionsThatContainAllEndMembersInRecipe(mineralEntriesForStandardMinerals, loadedSolidSolutionCompositionalRanges);
					// Union drops ranges returned by both builders. For example, a range whose
					// vertices are all in the recipe but whose vertex count differs from the
					// end-member count appears in both lists.
					SolidSolutionCompositionalRanges = loadedSolidSolutionCompositionalRangeDefinitions.Union(loadedSolidSolutionsWhereAllEndmembersPresentInRecipeReducedSeries).ToList();


					SumSpectraMetadata = context.SumSpectrumMetadata.ToList();
					CompositionalRangeAssays = context.CompositionalRangeAssays.ToList();
					
					// Requires every numeric mineral property descriptor to have a MaxRange, since
					// .Value throws otherwise. Duplicate names across the numeric and boolean sets
					// make the final ToDictionary throw.
					var maxCustomPropertyValues = context.PropertyDescriptorsList.Where(pd => pd.ParentType == ParentTypeEnum.Mineral && pd.DataType == TypeEnum.Numeric).ToDictionary(pd => pd.Name, pd=> pd.MaxRange.Value);
					var booleanPropertyValues = context.PropertyDescriptorsList.Where(pd => pd.ParentType == ParentTypeEnum.Mineral && pd.DataType == TypeEnum.Bool).ToDictionary(pd => pd.Name, pd => 1.0);

					MaxCustomPropertyValues = maxCustomPropertyValues.Union(booleanPropertyValues).ToDictionary(pair => pair.Key, pair => pair.Value);

					var unclassifiedColour = _recipeLoaded.UnclassifiedColour;
					// The recipe colour's channels are converted to int; the three-argument
					// FromArgb gives a fully opaque colour.
					UnclassifiedColour = Color.FromArgb((int) unclassifiedColour.R, (int) unclassifiedColour.G, (int) unclassifiedColour.B);
					// Throws InvalidOperationException when the recipe has no unclassified
					// density, and that exception is not caught here.
					UnclassifiedDensity = _recipeLoaded.UnclassifiedDensity.Value;
				}
				catch (ElementSymbol.InvalidSymbolException ex)
				{
					ValidationError = $"Some mineral composition or element variation in the recipe uses an invalid element symbol : {ex.ElementSymbolOrName}";
				}
			}

			/// <summary>
			/// Reads the element reference spectra for the configuration and fills
			/// ReferenceElementsFromDatabase, ElementSpectra and
			/// ReferenceElementZeroPeakCountsPerSecond from the same dictionary. It fails when the
			/// dictionary is empty or has no carbon.
			/// </summary>
			private bool LoadElements(IMreDbContext context, ISemConfiguration semConfiguration)
			{
				Dictionary<int, ElementReferenceSpectrum> elementDictionary = context.GetElementsForConfiguration(SemConfiguration);
				if (!elementDictionary.Any())
				{
					ValidationError = $"There are no element spectra defined for {SemConfiguration}";
					return false;
				}

				if (!elementDictionary.ContainsKey(Carbon))
				{
					ValidationError = $"Unable to find carbon for the configuration {SemConfiguration}";
					return false;
				}

				ReferenceElementsFromDatabase = elementDictionary.ToDictionary(o => o.Key, o => (ISpectrum) new Spectrum(o.Value));

				ElementSpectra = elementDictionary.ToDictionary(e => e.Key, e => e.Value.SpectrumForClassification);

				ReferenceElementZeroPeakCountsPerSecond = ComputeZeroPeakData(elementDictionary);

				return true;
			}

			/// <summary>
			/// Zero rates are dropped before the median is taken. For example, rates 0, 10, 20 and
			/// 40 leave 10, 20 and 40, giving a median of 20, while rates 10 and 20 give 15.
			/// </summary>
			private static double ComputeZeroPeakData(Dictionary<int, ElementReferenceSpectrum> elementDictionary)
			{
				var nonZeroZeroPeakCountsPerSecond = elementDictionary.Select(o => o.Value.ZeroPeakPhotonCountPerSecond()).Where(o => o > 0).ToList();

				return nonZeroZeroPeakCountsPerSecond.Any() ? nonZeroZeroPeakCountsPerSecond.Median() : 0.0;
			}

			/// <summary>
			/// Keeps each stored range whose solid solution is in the recipe (matched by
			/// NameTypeSafe) and whose every vertex Guid equals a recipe mineral id. These ranges
			/// are returned unchanged, without being marked reduced.
			/// </summary>
			private List<SolidSolutionCompositionalRangeDefinition> BuildSolidSolutionsThatContainAllEndMembersInRecipe(
				IReadOnlyList<StandardMineralData> mineralEntriesForStandardMinerals, List<SolidSolutionCompositionalRangeDefinition> loadedSolidSolutionCompositionalRanges)
			{
				var loadedSolidSolutionsWhereAllEndmembersPresentInRecipe = loadedSolidSolutionCompositionalRanges.Where(ssr =>
				{
					var ssInRecipe = SolidSolutions.Any(ss => ss.NameTypeSafe == ssr.SolidSolution.NameTypeSafe);
					var allMineralsPresentInRecipe = ssr.MineralVertices.All(v => mineralEntriesForStandardMinerals.Any(var => var.Mineral.Id.AsGuid == v));
					return ssInRecipe && allMineralsPresentInRecipe;
				}).ToList();
				return loadedSolidSolutionsWhereAllEndmembersPresentInRecipe;
			}

			/// <summary>
			/// Keeps each stored range matched to a recipe solid solution that has at least one
			/// vertex among the recipe minerals. It marks the range as a reduced series when a
			/// vertex is missing or when the vertex count differs from the recipe's end-member
			/// count. For example, vertices A, B and C with only A and B in the recipe give a
			/// reduced range.
			/// </summary>
			private List<SolidSolutionCompositionalRangeDefinition> ConstructSolidSolutionCompositionalRangeDefinitions(IReadOnlyList<StandardMineralData> mineralEntriesForStandardMinerals, List<SolidSolutionCompositionalRangeDefinition> loadedSolidSolutionCompositionalRanges)
			{
				var loadedSolidSolutionCompositionalRangeDefinitions = new List<SolidSolutionCompositionalRangeDefinition>();
				foreach (var ssr in loadedSolidSolutionCompositionalRanges)
				{
					var matchedSolidSolution = SolidSolutions.FirstOrDefault(ss => ss.NameTypeSafe == ssr.SolidSolution.NameTypeSafe);
					var containsSolidSolution = matchedSolidSolution != null;
					var allMineralsPresentInRecipe = ssr.MineralVertices.Any(v => mineralEntriesForStandardMinerals.Any(o => o.Mineral.Guid == v));
					var notAllMineralsPresentInRecipe = !ssr.MineralVertices.All(v => mineralEntriesForStandardMinerals.Any(var => var.Mineral.Guid == v));
					if (containsSolidSolution && allMineralsPresentInRecipe)
					{
						// The count check uses the first stored range for the matched solid
						// solution's Id, which need not be ssr when several ranges share that
						// solid solution.
						var storedSolidSolutionCompositionalRange = loadedSolidSolutionCompositionalRanges.FirstOrDefault(lss => lss.SolidSolutionId == matchedSolidSolution.Id);
						var storedSolidSolutionIsCompatibleWithCurrentRecipe = storedSolidSolutionCompositionalRange.MineralVertices.Count == matchedSolidSolution.EndMembers.Count;
						if (notAllMineralsPresentInRecipe || !storedSolidSolutionIsCompatibleWithCurrentRecipe)
						{
							// Changes the loaded object itself, so the flag is also visible
							// through the context's tracked instance.
							ssr.SetToReducedSolidSolutionSeries();
							loadedSolidSolutionCompositionalRangeDefinitions.Add(ssr);
						}
					}
				}
				return loadedSolidSolutionCompositionalRangeDefinitions;
			}

			/// <summary>
			/// Eager loading is requested only for an XRayDbContext; other IMreDbContext
			/// implementations are queried as they are.
			/// </summary>
			private static List<SolidSolutionCompositionalRangeDefinition> LoadSolidSolutionCompositionalRanges(IMreDbContext context)
			{
				IQueryable<SolidSolutionCompositionalRangeDefinition> loadedSolidSolutionCompositionalRanges = context.SolidSolutionCompositionalRangeList;
				if (context is XRayDbContext)
				{
					loadedSolidSolutionCompositionalRanges = loadedSolidSolutionCompositionalRanges.Include(sscr => sscr.SolidSolution).Include(sscr => sscr.SolidSolution).Include(sscr => sscr.CompositionalRanges);
				}
				return loadedSolidSolutionCompositionalRanges.ToList();
			}

			private static List<SolidSolution> LoadAllSolidSolutions(IMreDbContext context)
			{
				IQueryable<SolidSolution> solidSolutions = context.SolidSolutionsList;
				if (context is XRayDbContext)
				{
					solidSolutions = solidSolutions.Include(s => s.ListEndMembers);
				}
				return solidSolutions.ToList();
			}

			/// <summary>
			/// Returns false only when no recipe has the Guid; SingleOrDefault throws when more
			/// than one does.
			/// </summary>
			private static bool LoadRecipeFromContext(IMreDbContext context, RecipeId recipeId, out Recipe recipeLoaded)
			{
				IQueryable<Recipe> recipes = context.RecipesList;
				var xRayContext = context as XRayDbContext;
				if (xRayContext != null)
				{
					// Loads the rule sets with their minerals and components, the category palette
					// with its categories, and the element palette, all of which the constructor
					// reads afterwards.
					recipes = recipes.Include(r => r.RuleSets).Include(r => r.RuleSets.Select(rs => rs.Mineral)).Include(r => r.RuleSets.Select(rs => rs.Mineral.ListComponents)).Include(r => r.CategoryPalette).Include(r => r.CategoryPalette.ColorsCategoriesList).Include(r => r.CategoryPalette.ColorsCategoriesList.Select(c => c.Category)).Include(r => r.ElementPalette).Include(r => r.ElementPalette.ElementColours);
				}
				var rawGuidForDb = recipeId.AsGuid;
				recipeLoaded = recipes.SingleOrDefault(r => r.Guid == rawGuidForDb);
				if (recipeLoaded == null)
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// For each mineral without a stored spectrum, finds the closest mineral and asks the
			/// calculation service for a synthetic spectrum. The result replaces the tuple at the
			/// same index. It returns false with every failure message joined by commas.
			/// </summary>
			private bool GenerateSyntheticMineralSpectra(List<Tuple<Mineral, MineralReferenceSpectrum>> mineralsAtCurrentConfiguration, IMreDbContext mreContext)
			{

				var elementSpectra = _elementSpectraService.ReferencesForSystemConfig(mreContext, SemConfiguration);
                ConcurrentQueue<string> errors = new ConcurrentQueue<string>();

                 // The nearby-mineral service is loaded for the configuration before the loop,
                 // which calls FindClosestMineralTo for each mineral.
                 _nearbyMineralService.LoadMineralsForConfiguration(mreContext, SemConfiguration);

                // Iterations may run in parallel. Each one writes only its own list index, and
                // failures go to the concurrent queue, so the order of the joined messages can
                // vary between runs.
                ParallelForLoopExtensions.RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(mineralsAtCurrentConfiguration.Count, i =>
                {
                    if (mineralsAtCurrentConfiguration[i].Item2 != null) return;
                    var mineral = mineralsAtCurrentConfiguration[i].Item1;
                    var closestMineralAndSpectrum = _nearbyMineralService.FindClosestMineralTo(mreContext, mineral, SemConfiguration, out double _);
                    var spectrumToUse = _mineralCalculationService.CreateSyntheticSpectrumForMineral(SemConfiguration, elementSpectra, mineral, closestMineralAndSpectrum);
					if (spectrumToUse != null)
					{
                        // A synthetic spectrum without both live time and real time counts as a
                        // failure.
                        if (!spectrumToUse.LiveTime.HasValue || !spectrumToUse.RealTime.HasValue)
                            spectrumToUse = null;
                    }
                    if (spectrumToUse == null)
                    {
                        errors.Enqueue($"Unable to generate spectrum for {mineral.Name}");
                        return;
                    }
                    mineralsAtCurrentConfiguration[i] = Tuple.Create(mineral, spectrumToUse);
                });

                if (errors.Any())
                {
                    ValidationError = errors.ToArray().Join(",");
                    return false;
                }

                return true;
			}

			/// <summary>
			/// Turns each solid solution entry into an analyser specification holding its name,
			/// enabled and trace flags, and the standard variation id of each end member, in
			/// end-member order.
			/// </summary>
			public IEnumerable<SolidSolutionSpecification> CreateSolidSolutionsForAnalyzer(IReadOnlyList<KeyValuePair<SolidSolutionEntry, IReadOnlyList<MineralId>>> mineralDatabaseSolidSolutions, IReadOnlyDictionary<MineralId, StandardMineralData> standardMineralsByMineral)
			{
				return mineralDatabaseSolidSolutions.Select( ss =>
			{
				var solidSolutionEntry = ss.Key;
				var endMembers = ss.Value;

				bool isOn = solidSolutionEntry.DefaultState == SolidSolutionEntry.SolidSolutionDefaultState.Enabled;
				bool isTrace = solidSolutionEntry.IsTrace;

				var missingStandardMinerals = endMembers.Where(m => !standardMineralsByMineral.ContainsKey(m)).ToList();

				// Each end member must be a key of standardMineralsByMineral, since the indexer
				// throws KeyNotFoundException otherwise.
				var standardMinerals = endMembers.Select(m => (MineralVariationIdStandard)standardMineralsByMineral[m].EndPoint.Id).ToList();
				return new SolidSolutionSpecification(solidSolutionEntry.NameTypeSafe, isOn, isTrace, standardMinerals);
			}).ToList();
			}

			/// <summary>
			/// Guards every method that hands loaded data on; it throws InvalidOperationException
			/// carrying the stored message.
			/// </summary>
			private void ThrowIfValidationFailed()
			{
				if (ValidationError != null)
				{
					throw (new InvalidOperationException(string.Format("This object contains validation errors and can't be used\r\n{0}", ValidationError)));
				}
			}

			/// <summary>
			/// Passes the loaded references to either or both analysers, each of which may be null.
			/// With a detector calibration, both spectrum sets are resampled first and the system
			/// calibration is replaced by a no-op one. The two analysers are then configured on
			/// separate tasks, and the call blocks until both finish, with task failures surfacing
			/// from WaitAll.
			/// </summary>
			public void ApplyToAnalyzers(IWelterenMineralAnalyser mineralAnalyser, IElementalAnalyser elementalAnalyser, IEdsSystemCalibration calibrationData, IEdsDetectorCalibration edsDetectorCalibration)
			{
				ThrowIfValidationFailed();
				IDictionary<int, ISpectrumForClassification<long>> elementSpectraToApply = ElementSpectra;
				var mineralSpectraToApply = MineralSpectra;
				
				if (elementalAnalyser != null)
					elementalAnalyser.EdsXraySkywalkerCalibration = edsDetectorCalibration;
				
				if (mineralAnalyser != null)
					mineralAnalyser.EdsXraySkywalkerCalibration = edsDetectorCalibration;

				if (edsDetectorCalibration != null)
				{
					elementSpectraToApply = edsDetectorCalibration.ApplyCalibrationToSpectra(_spectrumResampler, elementSpectraToApply);
					mineralSpectraToApply = edsDetectorCalibration.ApplyCalibrationToSpectra(_spectrumResampler, mineralSpectraToApply);

					// FXOC has already calibrated the spectra by the Skywalker values and these default values will un-do that calibrated for Element id
					calibrationData = SystemCalibrationLegacy.CreateNoOpCalibration();
				}

				var elementalAnalyserTask = Task.Run(delegate
				{
					if (elementalAnalyser != null)
					{
						elementalAnalyser.SetReferencesForConfiguration(SemConfiguration, elementSpectraToApply);

						if (calibrationData != null)
							elementalAnalyser.EdsXrayDetectorCalibration = calibrationData;

						// Enables every atomic number the analyser reports except those in
						// DisabledElements.
						elementalAnalyser.EnabledElements = elementalAnalyser.AtomicNumbers().Except(DisabledElements).ToDictionary(z => (int)z, z => true);

						elementalAnalyser.ElementalQuantificationParameters.ElementMinimumConcentration = MineralReferenceDataLoaderFactory.DefaultMinimumElementConcentrationDetectionLimit;

						elementalAnalyser.MinimumTemplateEnergyKv = MineralReferenceDataLoaderFactory.EdsZeroPeakCutoffEnergy.Value;
					}
				});

				var welterenMineralAnalyserTask = Task.Run(delegate
				{
					{
						if (mineralAnalyser != null)
						{
							WelterenMineralSettings settings = mineralAnalyser.Settings;
							// Recipe percentages become fractions, for example 5 becomes 0.05.
							// Settings is read, changed and written back as a whole, and each
							// .Value throws when the recipe leaves that field empty.
							settings.UnclassifiedSpectralMatchThreshold = _recipeLoaded.UnclassifiedSpectralMatchThreshold.Value / 100.0;
							settings.AllowFewerMineralsPerSpectrumFactor = (double)_recipeLoaded.PreferFewerMineralsPerPixel.Value;
							settings.MaxNumMineralsPerSpectrum = _recipeLoaded.MineralsPerPixel;
							settings.MinimumMineralConcentrationPerSpectrum = _recipeLoaded.MinimumMineralConcentration.Value / 100.0;
							settings.OxygenErrorGain = _recipeLoaded.OxygenImportance.Value / 100.0;
							mineralAnalyser.Settings = settings;

							mineralAnalyser.SetReferencesForConfiguration(SemConfiguration, elementSpectraToApply, mineralSpectraToApply, SolidSolutionsForAnalyser, ElementExchangeGroups);

							// The system calibration is set through the IXrayAnalyser interface,
							// after the references have been set.
							if (calibrationData != null)
								((IXrayAnalyser)mineralAnalyser).EdsXrayDetectorCalibration = calibrationData;
						}
					}
				});

				Task.WaitAll(elementalAnalyserTask, welterenMineralAnalyserTask);
			}

			/// <summary>
			/// Produces one entry for each mineral, component and elemental variation, with the
			/// variation's MaxPercentage as target. For example, a component Fe with variations Mg
			/// and Mn in mineral X gives two entries in series "X-SubstitutionsFor-Fe".
			/// </summary>
			public static List<MineralVariationNameImpl> CreateSpectrumVariations(IReadOnlyList<StandardMineralData> standardMinerals)
			{
				return standardMinerals
					.SelectMany(m => m.Mineral.ListComponents.Select(c => new
					{
						Component = c,
						SeriesName = new ElementExchangeGroupSeriesName($"{m.Mineral.Name}-SubstitutionsFor-{c.ElementSymbolTypeSafe.AsString}")
					}).SelectMany(c => c.Component.ListElementalVariations.Select(v => new MineralVariationNameImpl
						{
							StandardMineralData = m,
							Component = c.Component,
							SeriesName = c.SeriesName,
							Symbol = v.ElementSymbolTypeSafe,
							Value = v.MaxPercentage,
							Description = "-High "
						})))
					.ToList();
			}

			/// <summary>
			/// Builds one "high" substitution per entry, in which the variation element is raised
			/// to its target. For each mineral and component it adds one more variation, in which
			/// the variation elements already present are brought to their MinPercentage. Chemistry
			/// errors are collected without stopping, and the returned list still holds every
			/// substitution.
			/// </summary>
			public static List<MineralSubstitutionDefinitionImpl> CreateSubstitutions(List<MineralVariationNameImpl> combinations, out string errorToReport)
			{
				var errorsDetected = new List<string>();
				var substitutions = combinations.Select(x =>
				{
					var standardMineralEntry = x.StandardMineralData.Entry;
					// For example, species "S" with symbol Mn gives "S-High Mn", and "S-High Mn*"
					// when the entry is synthetic.
					var description = standardMineralEntry.Species + x.Description + x.Symbol.AsString;
					if (standardMineralEntry.Synthetic)
					{
						description = description + "*";
					}
					var variationId = new MineralVariationIdWithSubstitution(description);
					var chemistryChanges = GetAssayChanges(x.StandardMineralData.Mineral, x.Component.ElementSymbolTypeSafe, x.Symbol, x.Value, out var assayChanges);
					if (chemistryChanges != null)
					{
						errorsDetected.Add(chemistryChanges);
					}

					return new MineralSubstitutionDefinitionImpl
						{
							EndPoint = CreateDatabaseVariation(variationId, description, standardMineralEntry),
							ElementExchange = new ElementExchangeGroupVariation(variationId, x.StandardMineralData.VariationId, assayChanges, x.SeriesName),
							StandardMineralVariationBeingReplaced = x.StandardMineralData.VariationId
						};
				}).ToList();

				foreach (var sourceElementInMineral in combinations.GroupBy(mv => new { mv.StandardMineralData, mv.Component }))
				{
					var mineralAssay = GetMineralAssay(sourceElementInMineral.Key.StandardMineralData.Mineral);
					// Only variation elements that already occur in the mineral's assay are
					// lowered; MinPercentage.Value throws when no minimum is set.
					var elementsInVariations = sourceElementInMineral.Select(e => e.Symbol)
						.Where(otherElement => mineralAssay.ContainsKey(otherElement))
						.Select(symbol => Tuple.Create(symbol, sourceElementInMineral.Key.Component.ListElementalVariations.First(v => v.ElementSymbolTypeSafe == symbol).MinPercentage.Value));
					var assayChanges = GetAssayChangesAfterDeletingElements(mineralAssay, sourceElementInMineral.Key.Component.ElementSymbolTypeSafe,
						elementsInVariations);

					var mineralName = sourceElementInMineral.Key.StandardMineralData.Mineral.Name;
					// The id joins the mineral name and the replaced component's symbol, so it is
					// unique per mineral and component.
					var variationId = new MineralVariationIdWithSubstitution($"{mineralName}{sourceElementInMineral.Key.Component.ElementSymbol}");
					// Removing elements means getting from high to ignored, and the variation name needs to reflect this
					var description =
						$"{mineralName}-high-{sourceElementInMineral.Key.Component.ElementSymbol}-low-{string.Join(",", sourceElementInMineral.ToArray().Select(s => s.Symbol.AsString))}";
					var standardMineral = sourceElementInMineral.Key.StandardMineralData.Entry;
					var seriesName = sourceElementInMineral.First().SeriesName;
					var standardMineralVariationId = sourceElementInMineral.Key.StandardMineralData.VariationId;
					substitutions.Add(new MineralSubstitutionDefinitionImpl
					{
						EndPoint = CreateDatabaseVariation(variationId, description, standardMineral),
						ElementExchange = new ElementExchangeGroupVariation(variationId, standardMineralVariationId, assayChanges, seriesName),
						StandardMineralVariationBeingReplaced = standardMineralVariationId
					});
				}
				// Errors are joined with commas, and null means every substitution's chemistry was
				// valid.
				errorToReport = errorsDetected.Any() ? string.Join(",", errorsDetected.ToArray()) : null;
				return substitutions;
			}

			/// <summary>
			/// Returns the joined error text with a null out value on failure. On success it
			/// returns null and splits the substitutions into variations, exchange groups and the
			/// set of replaced standard variations.
			/// </summary>
			public static string GetMineralSubstitutionVariations(IReadOnlyList<StandardMineralData> standardMinerals, out Tuple<List<MineralDatabaseVariation>, List<ElementExchangeGroupVariation>, HashSet<MineralVariationIdStandard>> mineralSubstitutionVariations)
			{
				var substitutions = CreateSubstitutions(CreateSpectrumVariations(standardMinerals), out var errorsDetected);
				if (errorsDetected != null)
				{
					mineralSubstitutionVariations = null;
					return errorsDetected;
				}

				var mineralDatabaseVariations = substitutions.Select(x => x.EndPoint).ToList();
				var elementExchangeGroups = substitutions.Select(x => x.ElementExchange).ToList();
				// A set, so a standard variation replaced by several substitutions is listed once.
				var standardMineralVariationIdsToRemove = new HashSet<MineralVariationIdStandard>(substitutions.Select(x => x.StandardMineralVariationBeingReplaced));
				mineralSubstitutionVariations = Tuple.Create(mineralDatabaseVariations, elementExchangeGroups, standardMineralVariationIdsToRemove);

				return null;
			}

			/// <summary>
			/// Requires every component of the mineral to have a percentage and a target percentage
			/// to be given. It returns an error message, or null with the initial and final assay
			/// values in assayChanges.
			/// </summary>
			private static string GetAssayChanges(Mineral mineral, ElementSymbol replacedElement, ElementSymbol newElement, float? newPercent,  out Dictionary<ElementSymbol, ElementValue> assayChanges)
			{
				{
					var componentWithoutAssay = mineral.ListComponents.FirstOrDefault(c => !c.Percentage.HasValue);
					if (componentWithoutAssay != null)
					{
						assayChanges = null;
						return $"Missing elemental assay defined for mineral {mineral.Name} used in elemental substitution rule";
					}

					if (!newPercent.HasValue)
					{
						assayChanges = null;
						return $"Elemental substitution percentage for {replacedElement.AsString}  must be filled-in.";
					}

					var mineralAssay = GetMineralAssay(mineral);

					if (!GetInitialAndFinalElementalAssay(mineralAssay, replacedElement, newElement, (double)newPercent, out assayChanges))
					{
						assayChanges = null;
						return $"Unable to build substitution rules since the chemistry is invalid";
					}
				}
				return null;
			}

            /// <summary>
            /// Rejects the result when the new element does not land within 0.00001 of the target
            /// percentage, or when any element ends up negative. That happens, for example, when
            /// the target needs more of the replaced element than the mineral holds.
            /// </summary>
            private static bool GetInitialAndFinalElementalAssay(Dictionary<ElementSymbol, double> elementalAssay, ElementSymbol replacedElement, ElementSymbol newElement, double newPercent, out Dictionary<ElementSymbol, ElementValue> assayChanges)
			{
				var finalAssay = GetNewAssay(elementalAssay, replacedElement, newElement,
					newPercent);

				if (Math.Abs(finalAssay[newElement] - newPercent) > 0.00001)
				{
					assayChanges = null;
					return false;
				}

				var incorrectElementalAssay = finalAssay.Where(kvp => kvp.Value < 0).ToList();
				if (incorrectElementalAssay.Any())
				{
					var elementsAndPercent = string.Join(",",
						incorrectElementalAssay.Select(kvp => $"{kvp.Key}:{kvp.Value}").ToArray());
					assayChanges = null;
					return false;
				}

				assayChanges = CombineInitialAndFinalElementalAssay(elementalAssay, finalAssay);

				return true;
			}

			/// <summary>
			/// Applies each deletion in turn to the previous result, then compares the final assay
			/// with the untouched original.
			/// </summary>
			private static Dictionary<ElementSymbol, ElementValue> GetAssayChangesAfterDeletingElements(Dictionary<ElementSymbol, double> mineralAssay,
                ElementSymbol replacedElement, IEnumerable<Tuple<ElementSymbol, float>> elementsToDelete)
			{
				var finalAssay = elementsToDelete.Aggregate(mineralAssay, (current, elementToDelete) =>
					GetNewAssay(current, replacedElement, elementToDelete.Item1, elementToDelete.Item2));

				var elementValues = CombineInitialAndFinalElementalAssay(mineralAssay, finalAssay);
				return elementValues;
			}


			/// <summary>
			/// Converts mass percent to atomic proportions, keeps the summed proportion S of the
			/// new and replaced elements constant and the other elements' mass Mo fixed, and solves
			/// for the new element's proportion. The new element's mass share must equal the
			/// target, then the result is renormalised to 100.
			/// </summary>
			private static Dictionary<ElementSymbol, double> GetNewAssay(IDictionary<ElementSymbol, double> elementalAssay,
				ElementSymbol replacedElement, ElementSymbol newElement, double newPercent)
			{

				var atomicWeights =
					QSPeriodicTable.ElementsByNumber.ToDictionary(element => element.SymbolTypeSafe(), element => element.AtomicWeight);

				var initialProportions = elementalAssay.ToDictionary(elementAndCount => elementAndCount.Key,
					elementAndCount => elementAndCount.Value / atomicWeights[elementAndCount.Key]);

				var elementsInSubstitution = new[]{newElement, replacedElement};
				var percent = (float)newPercent / 100.0;
				var sumOfInitialSubstitutedElements = initialProportions.Where(elementAndCount => elementsInSubstitution.Contains(elementAndCount.Key)).Sum(kvp => kvp.Value);
				var sumOfInitialOtherElements = elementalAssay.Where(elementAndMassPercent => !elementsInSubstitution.Contains(elementAndMassPercent.Key)).Sum(kvp => kvp.Value);
				var newAtomicWeight = QSPeriodicTable.GetElement(newElement.AsString).AtomicWeight;
				var oldAtomicWeight = QSPeriodicTable.GetElement(replacedElement.AsString).AtomicWeight;

				// Solves n·Anew = p·(Mo + n·Anew + (S−n)·Aold). For example, with Mo=60, S=1,
				// Aold=40, Anew=20 and p=0.2, n = −100/−120 ≈ 0.833, giving 16.67 of 83.33 total
				// mass, which is 20 percent.
				var newElementProportions = (-sumOfInitialOtherElements - sumOfInitialSubstitutedElements * oldAtomicWeight) / (newAtomicWeight - oldAtomicWeight - newAtomicWeight / percent);
				var replacedElementProportions = sumOfInitialSubstitutedElements - newElementProportions;

				initialProportions[newElement] = newElementProportions;
				initialProportions[replacedElement] = replacedElementProportions;
				// Every element in the assay needs an entry in the periodic table lookup, or the
				// indexer throws.
				var finalAssayMasses = initialProportions.ToDictionary(kvp => kvp.Key, kvp => kvp.Value * atomicWeights[kvp.Key]);
				var totalMass = finalAssayMasses.Sum(kvp => kvp.Value);

				var shiftMassPercent = finalAssayMasses.ToDictionary(kvp => kvp.Key, kvp => kvp.Value / totalMass * 100.0);
				return shiftMassPercent;
			}

			/// <summary>
			/// Covers every element in either assay; an element absent from one side gets whatever
			/// GetOrDefault yields for a missing key.
			/// </summary>
			public static Dictionary<ElementSymbol, ElementValue> CombineInitialAndFinalElementalAssay(
				Dictionary<ElementSymbol, double> firstAssay, Dictionary<ElementSymbol, double> secondAssay)
			{
				var elementValues = firstAssay.Keys.Union(secondAssay.Keys).ToDictionary(symbol => symbol,
					symbol =>
					{
						var initialValue = firstAssay.GetOrDefault(symbol);
						var finalValue = secondAssay.GetOrDefault(symbol);

						return new ElementValue
						{
							InitialValue = initialValue,
							FinalValue = finalValue
						};
					});
				return elementValues;
			}

			private static Dictionary<ElementSymbol, double> GetMineralAssay(Mineral mineral)
			{
				// A component without a percentage counts as 0, and two components with the same
				// symbol make ToDictionary throw.
				var mineralAssay = mineral.ListComponents.ToDictionary(c => c.ElementSymbolTypeSafe, c => (double)(c.Percentage ?? 0.0f));
				return mineralAssay;
			}

			public void UpdateMineralDatabase(IMineralDatabase mineralDatabase)
			{
				ThrowIfValidationFailed();
				// Replaces the database contents with this recipe's data, using
				// MineralId.Unclassified as the id for unclassified material.
				mineralDatabase.ReInitialise(SolidSolutions, SolidSolutionCompositionalRanges, MineralDatabaseVariations, MaxCustomPropertyValues, UnclassifiedColour, UnclassifiedDensity, MineralId.Unclassified, BackgroundMineralDefinition, _recipeLoaded.Id, CompositionalRangeAssays, SumSpectraMetadata);
			}

			public void UpdateMineralDatabaseColoursAndProperties(IMineralDatabase mineralDatabase)
			{
				ThrowIfValidationFailed();
				// Refreshes only colours and properties from the variations and ranges, without a
				// full reinitialisation.
				mineralDatabase.UpdateColoursAndProperties(MineralDatabaseVariations, SolidSolutionCompositionalRanges, UnclassifiedColour, UnclassifiedDensity);
			}

			public void UpdateElementDatabase(IElementDatabase elementDatabase)
			{
				ThrowIfValidationFailed();
				elementDatabase.ReInitialise(ElementalColours);
			}

			/// <summary>
			/// Orders the minerals by Position and numbers the entries 0, 1, 2 and so on in that
			/// order. Each entry is still built when it has errors, and only the last error message
			/// met is returned.
			/// </summary>
			public static string CreateMineralEntriesForStandardMinerals(IList<Tuple<Mineral, MineralReferenceSpectrum>> mineralsAndSpectra, Palette colourPalette, out IReadOnlyList<StandardMineralData> mineralEntriesForStandardMinerals)
			{
				int sequence = 0;
				String errorsDetected = null;
				var minerals = mineralsAndSpectra.OrderBy(m => m.Item1.Position).Select(m =>
				{
					var mineral = m.Item1;
					var spectrum = m.Item2;
					var synthetic = spectrum.SpectrumType == MineralReferenceSpectrum.Type.Synthetic;

					MineralDatabaseEntry databaseEntry;
					var errors = CreateDatabaseEntry(mineral, spectrum, colourPalette, synthetic, ref sequence, out databaseEntry);
					if (errors != null)
					{
						errorsDetected = errors;
					}
					var species = databaseEntry.Species;
					var variationId = new MineralVariationIdStandard(species);
					var databaseVariation = CreateDatabaseVariation(variationId, species, databaseEntry);
					return new StandardMineralData(mineral, spectrum, databaseEntry, variationId, databaseVariation);
				}).ToList();
				mineralEntriesForStandardMinerals = minerals;
				return errorsDetected;
			}

			/// <summary>
			/// Each later check overwrites errors, so only the last problem is reported, and the
			/// entry is built even when density or a colour is missing.
			/// </summary>
			[SuppressMessage("ReSharper", "FlagArgument")]
			private static string CreateDatabaseEntry(Mineral mineral, MineralReferenceSpectrum mineralReferenceSpectrum, Palette colourPalette, bool synthetic, ref int sequence, out MineralDatabaseEntry entry)
			{
				string errors = null;

				var mineralClass = mineral.DanaClassCategory.Name;
				var mineralGroup = mineral.DanaGroupCategory.Name;
				var mineralSpecies = mineral.DanaMineralCategory.Name;
				var mineralVariety = mineral.DanaVarietyCategory.Name;
				Dictionary<string, CustomMineralProperty> mineralProperties = GetMineralProperties(mineral);
					
				if (!mineralProperties.ContainsKey("Density"))
				{
					errors = $"No density defined for mineral {mineral.Name}";
				}

				// Chemistry pairs each element with its mass percent, and a missing percentage
				// counts as 0.
				var mineralChemistry = mineral.ListComponents.Select(c =>
					KeyValuePair.Create(QSPeriodicTable.GetElement(c.ElementSymbolTypeSafe.AsString), (double) (c.Percentage ?? 0.0f))).ToList();
				Color colour;
				var classError = GetCategoryColour(mineral.DanaClassCategory, colourPalette, out colour);
				if (classError != null)
				{
					errors = classError;
				}

				Color groupColour;
				var groupError = GetCategoryColour(mineral.DanaGroupCategory, colourPalette, out groupColour);
				if (groupError != null)
				{
					errors = groupError;
				}


				Color speciesColour;
				var categoryError = GetCategoryColour(mineral.DanaMineralCategory, colourPalette, out speciesColour);
				if (categoryError != null)
				{
					errors = categoryError;
				}

				Color varietyColour;
				var varietyError = GetCategoryColour(mineral.DanaVarietyCategory, colourPalette, out varietyColour);
				if (varietyError != null)
				{
					errors = varietyError;
				}

				var mineralSpectrum = mineralReferenceSpectrum;
				var mineralSpectrumForClassification = mineralSpectrum;
				var longDwell = mineral.LongAcquisition;

				entry = new MineralDatabaseEntry(mineral.Id, sequence++, mineralClass, mineralGroup, mineralSpecies,
					mineralVariety,
					colour, groupColour, speciesColour, varietyColour, mineralProperties,
					mineralChemistry, mineralSpectrumForClassification, synthetic, longDwell);
				return errors;
			}

			/// <summary>
			/// Looks up the colour by the category's Guid and returns a message naming the category
			/// when the palette has none.
			/// </summary>
			private static string GetCategoryColour(Category category, Palette paletteToUse, out Color colour)
			{
				if (paletteToUse.TryGetColor(category.Guid, out colour))
					return null;
				return $"No color defined for category {category.FullName}";
			}

			/// <summary>
			/// Builds one property per mineral-level descriptor. String properties keep only their
			/// name, type and unit, other data types are skipped, and two properties with the same
			/// name make Add throw.
			/// </summary>
			private static Dictionary<string, CustomMineralProperty> GetMineralProperties(Mineral mineral)
			{
				var mineralProperties = mineral.ListProperties.Where(p => p.PropertyDescriptor.ParentType == ParentTypeEnum.Mineral).ToList();

				var properties = new Dictionary<string, CustomMineralProperty>();
				mineralProperties.ForEach(mp =>
				{
					CustomMineralProperty newProperty = null;
					switch(mp.PropertyDescriptor.DataType)
					{
						case TypeEnum.Numeric:
							newProperty = new CustomNumericMineralProperty(mp.PropertyDescriptor.Name, mp.ValueDouble, mp.PropertyDescriptor.Unit);
							break;
						case TypeEnum.Bool:
							newProperty = new CustomBooleanMineralProperty(mp.PropertyDescriptor.Name, mp.ValueBoolean, mp.PropertyDescriptor.Unit);
							break;
						case TypeEnum.String:
							newProperty = new CustomMineralProperty(mp.PropertyDescriptor.Name, TypeEnum.String,  mp.PropertyDescriptor.Unit);
							break;
					}

					if (newProperty != null)
					{
						properties.Add(newProperty.Name, newProperty);
					}
				});
				return properties;
			}

			/// <summary>
			/// Returns NaN with a message when the property is absent or has no numeric value;
			/// SingleOrDefault throws when two properties share the name.
			/// </summary>
			[SuppressMessage("ReSharper", "UnusedMethodReturnValue.Local")]
			private static string GetMineralPropertyAsDouble(Mineral mineral, string propertyName, out double value)
			{
				var property = mineral.ListProperties.SingleOrDefault(p => p.PropertyDescriptor.Name == propertyName);
				if (property == null)
				{
					value = Double.NaN;
					return $"No {propertyName} defined for mineral {mineral.Name}";
				}

				if (!property.ValueDouble.HasValue)
				{
					value = Double.NaN;
					return $"Property {propertyName} for mineral {mineral.Name} is not numeric";
				}

				value = property.ValueDouble.Value;
				return null;
			}

			/// <summary>
			/// Wraps an entry in a variation with the given id and description, as used for both
			/// standard and substitution variations.
			/// </summary>
			private static MineralDatabaseVariation CreateDatabaseVariation(MineralVariationId id, string description,
				MineralDatabaseEntry referenceMineralEntry)
			{
				var endMember = new MineralDatabaseVariation(id, description, referenceMineralEntry);
				return endMember;
			}
		}

	}
}
