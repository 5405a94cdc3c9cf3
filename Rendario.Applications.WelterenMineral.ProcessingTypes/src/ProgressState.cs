/*
 * Defines the progress states a long-running job can report: each concrete class passes a fixed
 * status message and a fixed progress-available flag to the generic base, and names itself as T so
 * that equality is a type test. The base keeps those values read-only after construction, except
 * UpdateText, which UpdateStatusMessage can replace at any time. ProgressStates keeps one shared
 * static instance for most of the states. Because Equals compares only types, a newly constructed
 * state still matches the shared instance of the same class.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    /// <summary>
    /// T is the concrete subclass itself; equality is by type, so any two instances of the same
    /// state type compare equal whatever their messages.
    /// </summary>
    public class ProgressState<T> : IProgressState
    {
        /// <summary>
        /// Fixed at construction. It is false for Ready, ParsingData, LoadingData, LoadingTileset
        /// and ClassifyFailed, and true for every other state shown.
        /// </summary>
        public bool ProgressAvailable { get; private set; }

        /// <summary>
        /// Has a private setter and no writer after the constructor, so the text passed by the
        /// subclass stays for the life of the instance.
        /// </summary>
        public string StatusMessage { get; private set; }

        /// <summary>
        /// Defaults to the empty string. ParsingDataProgressState starts it as a format string with
        /// one {0} placeholder, which nothing in this class fills in.
        /// </summary>
        public string UpdateText { get; private set; }

        /// <summary>
        /// Protected, so only subclasses can create states, and each one supplies its own constant
        /// message.
        /// </summary>
        protected ProgressState(bool progressAvailable, string statusMessage, string updateText = "")
        {
            ProgressAvailable = progressAvailable;
            StatusMessage = statusMessage;
            UpdateText = updateText;
        }

        /// <summary>
        /// Example: ProgressStates.ReadyProgressState.Equals(new ReadyProgressState()) is true,
        /// while comparing it with any ParsingDataProgressState is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // Equality depends only on obj's type, not on this instance's fields; UpdateText
            // changed by UpdateStatusMessage does not affect it.
            return obj is T;
        }

        /// <summary>
        /// The hash uses StatusMessage, which is fixed per type for parameterless states, so equal
        /// instances hash alike. ClassifyFailedProgressState instances all compare equal but hash
        /// by their differing messages, so hashed lookups can miss.
        /// </summary>
        public override int GetHashCode()
        {
            // Every subclass shown passes either a literal or a concatenation, so StatusMessage is
            // never null here and the call cannot throw for these states.
            return StatusMessage.GetHashCode();
        }

        /// <summary>
        /// Despite the name, this replaces UpdateText and leaves StatusMessage alone; a null suffix
        /// keeps the previous text.
        /// </summary>
        public void UpdateStatusMessage(string suffix)
        {
            // An empty string is not null, so passing "" clears the text rather than keeping it.
            if (suffix != null)
                UpdateText = suffix;
        }
    }

    /// <summary>
    /// The idle state: it has an empty status message and no progress.
    /// </summary>
    public class ReadyProgressState : ProgressState<ReadyProgressState>
    {
        public ReadyProgressState() : base(false, "")
        { }
    }

    public class ParsingDataProgressState : ProgressState<ParsingDataProgressState>
    {
        /// <summary>
        /// The only state that supplies an initial UpdateText; the {0} is presumably meant for a
        /// line count, but it stays unformatted until something replaces or formats it.
        /// </summary>
        public ParsingDataProgressState()
            : base(false, "Loading measurement metadata (this may take several seconds)...", "Read {0} lines")
        { }
    }

    public class RenderBSEAndElementsProgressState : ProgressState<RenderBSEAndElementsProgressState>
    {
        public RenderBSEAndElementsProgressState()
            : base(true, "Rendering BSE and Existing Element Images...")
        { }
    }

    public class MineralListReductionProgressState : ProgressState<MineralListReductionProgressState>
    {
        public MineralListReductionProgressState()
            : base(true, "Running Global Mineral List Reduction...")
        { }
    }

    public class ElementalGenerationProgressState : ProgressState<ElementalGenerationProgressState>
    {
        public ElementalGenerationProgressState()
            : base(true, "Generating Elemental Images...")
        { }
    }

    public class ClassifyNoahProgressState : ProgressState<ClassifyNoahProgressState>
    {
        /// <summary>
        /// The message speaks of spatial mineral list reduction, which sets this state apart from
        /// MineralListReductionProgressState, whose message speaks of the global reduction.
        /// </summary>
        public ClassifyNoahProgressState()
            : base(true, "Running Spatial Mineral List Reduction...")
        { }
    }

    public class ClassifyFinalResultProgressState : ProgressState<ClassifyFinalResultProgressState>
    {
        public ClassifyFinalResultProgressState()
            : base(true, "Processing Final Result...")
        { }
    }

    public class LoadingDataProgressState : ProgressState<LoadingDataProgressState>
    {
        public LoadingDataProgressState()
            : base(false, "Opening existing data...")
        { }
    }

    public class CalculateModalMineralogyProgressState : ProgressState<CalculateModalMineralogyProgressState>
    {
        public CalculateModalMineralogyProgressState()
            : base(true, "Calculating modal mineralogy...")
        { }
    }

    public class GenerateCountRateProgressState : ProgressState<GenerateCountRateProgressState>
    {
        /// <summary>
        /// The message speaks of textural images, not count rates. ProgressStates has no shared
        /// instance of this state, so callers construct their own; type equality still makes all of
        /// them equal.
        /// </summary>
        public GenerateCountRateProgressState()
            : base(true, "Generating textural images...")
        { }
    }

    public class DeletingOldDataProgressState : ProgressState<DeletingOldDataProgressState>
    {
        public DeletingOldDataProgressState()
            : base(true, "Clearing previous results...")
        { }
    }

    /// <summary>
    /// The only state that takes a message, so its StatusMessage varies per instance while equality
    /// still treats all failures as one state.
    /// </summary>
    public class ClassifyFailedProgressState : ProgressState<ClassifyFailedProgressState>
    {
        /// <summary>
        /// The message is appended to a fixed prefix: "timeout" gives "Classification failed -
        /// timeout", and null gives just the prefix, because string concatenation treats null as
        /// empty.
        /// </summary>
        public ClassifyFailedProgressState(string message) : base(false, "Classification failed - " + message)
        { }
    }

    public class RunningMineralAssociationCalculationProgressState : ProgressState<RunningMineralAssociationCalculationProgressState>
    {
        /// <summary>
        /// Its message is only "Running...", so the status text alone does not tell which
        /// calculation is running.
        /// </summary>
        public RunningMineralAssociationCalculationProgressState() : base(true, "Running...")
        { }
    }

    public class GenerateGrainDataState : ProgressState<GenerateGrainDataState>
    {
        public GenerateGrainDataState() : base(true, "Generating Grain Information...")
        { }
    }

    public class ParticulationProgressState : ProgressState<ParticulationProgressState>
    {
        public ParticulationProgressState() : base(true, "Generating Particle Information...")
        { }
    }

    public class LoadingTilesetProgressState : ProgressState<LoadingTilesetProgressState>
    {
        public LoadingTilesetProgressState() : base(false, "Opening Tileset...")
        { }
    }

    /// <summary>
    /// Like GenerateCountRate, SavingParticleData and ClassifyFailed, this state has no shared
    /// instance in ProgressStates.
    /// </summary>
    public class ImportDataProgressState : ProgressState<ImportDataProgressState>
    {
        public ImportDataProgressState() : base(true, "Importing data...")
        { }
    }

    public class CreatingMineralHistogramsState : ProgressState<CreatingMineralHistogramsState>
    {
        public CreatingMineralHistogramsState() : base(true, "Creating mineral histograms...")
        { }
    }

    public class CreateImagePyramidState : ProgressState<CreateImagePyramidState>
    {
        public CreateImagePyramidState() : base(true, "Creating image pyramids...")
        { }
    }

    public class ApplyingRecipeToMineralAnalyserState : ProgressState<ApplyingRecipeToMineralAnalyserState>
    {
        public ApplyingRecipeToMineralAnalyserState() : base(true, "Applying recipe to mineral analyser...")
        { }
    }

    public class LoadingRecipeAndComputingVariationsState : ProgressState<LoadingRecipeAndComputingVariationsState>
    {
        public LoadingRecipeAndComputingVariationsState() : base(true, "Loading recipe and computing variations...")
        { }
    }

    public class SavingRecipeToTileSetState : ProgressState<SavingRecipeToTileSetState>
    {
        public SavingRecipeToTileSetState() : base(true, "Saving recipe into destination database...")
        { }
    }

    public class SavingParticleDataState : ProgressState<SavingParticleDataState>
    {
        public SavingParticleDataState() : base(true, "Saving particle data...")
        { }
    }

    public class CopyingRecipeFromMreDatabaseState : ProgressState<CopyingRecipeFromMreDatabaseState>
    {
        public CopyingRecipeFromMreDatabaseState() : base(true, "Copying recipe from reference database...")
        { }
    }

    /// <summary>
    /// Shared singletons. Fields are public and writable, and UpdateStatusMessage changes shared
    /// state, so text set by one stage stays visible to every holder of that instance.
    /// </summary>
    public class ProgressStates
    {
        /// <summary>
        /// Static initialisers run once, before the class is first used. Because these fields are
        /// not readonly, assigning a new instance to one of them replaces it for every later
        /// reader.
        /// </summary>
        public static ReadyProgressState ReadyProgressState = new ReadyProgressState();

        public static ParsingDataProgressState ParsingDataProgressState = new ParsingDataProgressState();

        public static RenderBSEAndElementsProgressState RenderBSEAndElementsProgressState = new RenderBSEAndElementsProgressState();

        public static ElementalGenerationProgressState ElementalGenerationProgressState = new ElementalGenerationProgressState();

        public static MineralListReductionProgressState MineralListReductionProgressState = new MineralListReductionProgressState();

        public static ClassifyNoahProgressState ClassifyNoahProgressState = new ClassifyNoahProgressState();

        public static ClassifyFinalResultProgressState ClassifyFinalResultProgressState = new ClassifyFinalResultProgressState();

        public static LoadingDataProgressState LoadingDataProgressState = new LoadingDataProgressState();

        public static CalculateModalMineralogyProgressState CalculateModalMineralogyProgressState = new CalculateModalMineralogyProgressState();
        
        public static DeletingOldDataProgressState DeletingOldDataProgressState = new DeletingOldDataProgressState();

        /// <summary>
        /// The field name is singular while the type name is plural, so a search for the type name
        /// will not find this field.
        /// </summary>
        public static CreatingMineralHistogramsState CreatingMineralHistogramState = new CreatingMineralHistogramsState(); 

        public static CreateImagePyramidState CreateImagePyramidState = new CreateImagePyramidState();

        public static ApplyingRecipeToMineralAnalyserState ApplyingRecipeToMineralAnalyserState = new ApplyingRecipeToMineralAnalyserState();


        public static LoadingRecipeAndComputingVariationsState LoadingRecipeAndComputingVariationsState = new LoadingRecipeAndComputingVariationsState();

        public static SavingRecipeToTileSetState SavingRecipeToTileSetState = new SavingRecipeToTileSetState();

        public static CopyingRecipeFromMreDatabaseState CopyingRecipeFromMreDatabaseState = new CopyingRecipeFromMreDatabaseState();


        public static RunningMineralAssociationCalculationProgressState RunningMineralAssociationCalculationProgressState = new RunningMineralAssociationCalculationProgressState();

        public static GenerateGrainDataState GenerateGrainDataState = new GenerateGrainDataState();

        public static ParticulationProgressState ParticulationProgressState = new ParticulationProgressState();

        /// <summary>
        /// The last of the shared instances. Any new stage needs its own subclass above, and a
        /// field here only if it is meant to be shared.
        /// </summary>
        public static LoadingTilesetProgressState LoadingTilesetProgressState = new LoadingTilesetProgressState();
    }
}
