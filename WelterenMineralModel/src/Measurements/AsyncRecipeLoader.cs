/*
 * Loads a mineral recipe from the mineral reference database on a background task. It applies the
 * recipe and the EDS calibration to the mineral and elemental analysers, then copies the recipe's
 * settings into the mineral and element databases and into this object's properties. The
 * constructor reads the first tile set and any stored detector calibration from the X-ray
 * database. LoadMineralogyClassificationData must run before ApplyCalibrationToAnalysers is called
 * or any recipe-derived property is read, since those stay null or default until it completes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements
{
    public class AsyncRecipeLoader
    {
        readonly IEdsSystemCalibration _measurementCalibration;
        readonly IMineralReferenceDbContextFactory _mreDbContextFactory;
        readonly IProgressDisplay _progressDisplay;
        readonly ISemConfiguration _semConfiguration;
        readonly RecipeId _recipeId;
        readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;
        readonly ManualResetEvent _cancel;
        /// <summary>
        /// Filled once in the constructor from the X-ray database, then handed to the analysers
        /// during the load.
        /// </summary>
        Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.IEdsDetectorCalibration _edsDetectorCalibration;
        readonly Guid _tilesetId;

        /// <summary>
        /// Created with reduction disabled and never reassigned in this class.
        /// </summary>
        public SpatialReductionSettings SpatialReductionSettings { get; } = new SpatialReductionSettings() { Enabled = false };

        public AsyncRecipeLoader(IMineralReferenceDbContextFactory mreDbContextFactory, IProgressDisplay progressDisplay, RecipeId recipeId,
            IEdsSystemCalibration measurementCalibration, ISemConfiguration semConfiguration, IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory,
            IXRayDbContextFactory xrayDbContextFactory, ManualResetEvent cancel)
        {
            _mreDbContextFactory = mreDbContextFactory;
            _progressDisplay = progressDisplay;
            _recipeId = recipeId;
            _measurementCalibration = measurementCalibration;
            _semConfiguration = semConfiguration;
            _mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
            _cancel = cancel;
            // Runs synchronously, so constructing the loader already opens the X-ray database.
            _tilesetId = LoadTilesetAndExistingCalibrationIfPresent(xrayDbContextFactory, out _edsDetectorCalibration);
        }

        private static Guid LoadTilesetAndExistingCalibrationIfPresent(IXRayDbContextFactory xrayDbContextFactory, out Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.IEdsDetectorCalibration edsDetectorCalibration)
        {
            using (var db = xrayDbContextFactory.Connect())
            {
                // First throws when the database holds no tile set, so construction fails on an
                // empty X-ray database.
                var tileSetId = db.TileSets.First().Id;
                edsDetectorCalibration = Welteren.SpectrumProcessing.EdsCalibrationPersistence.LoadCalibrationFromDatabase(db, tileSetId);
                return tileSetId;
            }
        }

        public IMineralReferenceData MineralReferenceData { get; private set; }
        public GlobalMineralReductionSettings GlobalMineralListReductionSettings { get; private set; }
        public bool RemoveLowCountXrays { get; private set; }
        public double LowCountPhotonThreshold { get; private set; }

        /// <summary>
        /// Relies on MineralReferenceData, which is null until LoadMineralogyClassificationData
        /// assigns it.
        /// </summary>
        public void ApplyCalibrationToAnalysers(IWelterenMineralAnalyser welterenMineralAnalyser, IElementalAnalyser elementAnalyser, Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.IEdsDetectorCalibration edsDetectorCalibration)
        {
            MineralReferenceData.ApplyToAnalyzers(welterenMineralAnalyser, elementAnalyser, _measurementCalibration, edsDetectorCalibration);
        }

        public Task<bool> LoadMineralogyClassificationData(IMineralDatabase mineralDatabase, IElementDatabase _elementDatabase, IElementalAnalyser _elementAnalyser, IWelterenMineralAnalyser WelterenMineralAnalyser)
        {
            // Passing the progress token to Task.Run means a cancellation raised before the task
            // starts cancels it without running. A cancellation raised later is only seen at the
            // two polls below, where the task returns false instead.
            return Task.Run(() =>
            {
                var loader = _mineralReferenceDataLoaderFactory.CreateFromMineralReferenceDatabase();

                using (var context = _mreDbContextFactory.Connect())
                {
                    _progressDisplay.SetProgressState(ProgressStates.LoadingRecipeAndComputingVariationsState);
                    // The property is assigned before the cancel check, so a cancelled load can
                    // leave it set while the analysers and databases stay unchanged.
                    MineralReferenceData = loader.LoadRecipeAndComputeVariations((IMreDbContext)context, _recipeId, _semConfiguration);
                    // WaitOne(0) polls the reset event without blocking; either the event or the
                    // display's token stops the load here.
                    if (_cancel.WaitOne(0) || _progressDisplay.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    _progressDisplay.SetProgressState(ProgressStates.ApplyingRecipeToMineralAnalyserState);
                    ApplyCalibrationToAnalysers(WelterenMineralAnalyser, _elementAnalyser, _edsDetectorCalibration);
                    if (_cancel.WaitOne(0) || _progressDisplay.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    MineralReferenceData.UpdateElementDatabase(_elementDatabase);
                    MineralReferenceData.UpdateMineralDatabase(mineralDatabase);
                    // for simulation, enable all composition ranges for minerals
                    mineralDatabase.SetAllCompositionalRangesEnabled();

                    // Percent values from the recipe become fractions: a bulk concentration of 5
                    // gives 0.05, and a match threshold of 80 gives 0.8. The cast keeps the second
                    // division in floating point whatever the stored type.
                    GlobalMineralListReductionSettings = new GlobalMineralReductionSettings()
                    {
                        Enabled = this.MineralReferenceData.GlobalMineralListReduction,
                        MinimumMineralConcentration = this.MineralReferenceData.GlobalMinBulkConcentration / 100.0,
                        SpectralMatchThreshold = ((double)this.MineralReferenceData.UnclassifiedSpectralMatchThreshold / 100.0)
                    };

                    RemoveLowCountXrays = MineralReferenceData.RemoveLowCountXrays;
                    LowCountPhotonThreshold = MineralReferenceData.LowCountPhotonThreshold;
                }
                
                // True means every step ran; false means a cancellation was seen after loading or
                // after applying.
                return true;

            }, _progressDisplay.CancellationToken);
        }
    }
}
