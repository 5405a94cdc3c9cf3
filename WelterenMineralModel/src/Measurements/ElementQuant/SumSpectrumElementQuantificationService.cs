using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.Measurements;
using Welteren.SpectrumProcessing;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Disposable;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace WelterenMineralModel.Measurements.ElementQuant
{
    public sealed class SumSpectrumElementQuantificationService : ISumSpectrumElementQuantificationService, IDisposable
    {
        #region Private Fields

        private readonly Func<IElementalAnalyser> _elementAnalyserFactory;
        private IElementalAnalyser _elementAnalyser;
        private ThreadLocal<IElementalAnalyser> _elementAnalyserTls;

        private readonly Func<IWelterenMineralAnalyser> _welterenMineralAnalyserFactory;

        /// <summary>
        /// Define which mineral (categories) we want to use Chemical element atomic weight over WelterenMin data.
        /// Used to filtered out unreliable data from the cluster analysis which ends up messing some totally unrelated linear 
        /// comparable compositions of some minerals
        /// </summary>
        private readonly string[] _useChemicalCompositionForMinerals;

        /// <summary>
        /// Using the new kV 15 db change we introduced trace element dopants at a virtual level of 0.1% by weight base on the 
        /// silicon standard, but we need to establish specific threshold to each of the element. It consider the current 
        /// default threshold for silicon is 0.1%.    
        /// </summary>
        private const double DefaultMinimumSiliconWeightPercentThreshold = 0.1;

        private IWelterenMineralAnalyser _welterenMineralAnalyser;
        private readonly Func<IMineralDatabase> _mineralDatabaseFactory;
        private IEdsDetectorCalibration _edsSkywalkerCalibration;
        private readonly Func<IMineralEndMemberClamp> _mineralDatabaseEndMemberClampFactory;
        private readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;
        private bool _initialised;
        private object _obj = new object();

        private readonly ReaderWriterLockSlim _readWriteLock =
            new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        private bool _disposed;

        #endregion

        #region Nested Types

        /// <summary>
        /// Defines if the element quantification should reduce the element list based on the weight percentage threshold
        /// or if it should ignore the weight percentage threshold and stick as close as possible to the selected element list
        /// </summary>
        private enum SelectedElementSet
        {
            ForceToSelectedElementsOnly,
            AutomaticallyChooseFromMineralDefinition
        }

        #endregion

        #region Private Structs

        private struct SpeciesPositionAndCounts
        {
            public PointSingle SpeciesPosition;
            public long TotalCounts;
        }

        #endregion

        #region Properties

        public double MinimumSiliconWeightPercentThreshold { get; set; } = DefaultMinimumSiliconWeightPercentThreshold;

        /// <summary>
        /// A mineral database - today used to store data retrieved from the cluster analysis before being
        /// injected into the WelterenMinAnalyser.
        /// </summary>
        public IMineralDatabase MineralDatabase { get; private set; } = null;

        /// <summary>
        /// Refers to the physical calibration applied to the Skywalker detector during the
        /// EDS XRF measurement. These values are also used when performing the quantification
        /// process so that it is as close as possible to the measurements obtained on tthe SEM
        /// </summary>
        public IEdsDetectorCalibration EdsSkywalkerCalibration
        {
            get { return _edsSkywalkerCalibration; }
            set
            {
                _edsSkywalkerCalibration = value;
                if (SolidSolutionCalculationService != null)
                {
                    // This keeps the solid-solution service on the same calibration. Before
                    // initialisation that service is null and only the field is set.
                    SolidSolutionCalculationService.EdsSkywalkerCalibration = value;
                }
            }
        }

        public ISolidSolutionCalculationService SolidSolutionCalculationService { get; private set; } = null;

        /// <summary>
        /// Physics engine to determine the position within a solid solution sequence (with physics constraints) of
        /// a particular composition.
        /// </summary>
        public ICompositionalFlattenEngine CompositionalFlattenEngine { get; private set; } = null;

        /// <summary>
        /// The tileset id that we are using to perform sum spectrum caclulations with
        /// </summary>
        public Guid TilesetId { get; private set; } = Guid.Empty;

        /// <summary>
        /// For computing on existing data, store the MnFWHM used on the SEM measurement in order to set the
        /// datasets to the the same for identification.
        /// </summary>
        public double MeasurementMnFwhmKv { get; private set; }

        /// <summary>
        /// Unclassified compound sum spectrum analyses still require a persistent database id to identify
        /// the unclassified range from. This is where we store it, in a special sanitised range
        /// in the database, this is created once per session
        /// </summary>
        public SolidSolutionCompositionalRangeId UnclassifiedCompositionalRangeId { get; private set; } = null;

        /// <summary>
        /// All compositional ranges defined in the classification database
        /// </summary>
        public List<CompositionalRange> AllCompositionalRanges { get; private set; } = null;

        #endregion

        #region Ctors

        public SumSpectrumElementQuantificationService(
            Func<IElementalAnalyser> elementAnalyserFactory,
            Func<IMineralDatabase> mineralDatabaseFactory,
            Func<IMineralEndMemberClamp> mineralDatabaseEndMemberClampFactory,
            Func<IWelterenMineralAnalyser> welterenMineralAnalyserFactory,
            IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory)
        {
            _elementAnalyserFactory = elementAnalyserFactory;
            _mineralDatabaseFactory = mineralDatabaseFactory;
            _mineralDatabaseEndMemberClampFactory = mineralDatabaseEndMemberClampFactory;
            _welterenMineralAnalyserFactory = welterenMineralAnalyserFactory;
            _mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;

            // Each thread gets its own copy of _elementAnalyser on first use. The lambda reads the
            // field at that moment, so copies made after InitialiseImpl replaces _elementAnalyser
            // come from the new analyser. The true flag tracks every copy so that
            // ClearElementAnalysers can dispose them all through Values.
            _elementAnalyserTls = new ThreadLocal<IElementalAnalyser>(() => _elementAnalyser.CreateCopy(), true);

            // Get the list of mineral (categories) where we want to inject the chemical element atomic weight over NM data
            string useChemicalCompositionSetting = ConfigurationManager.AppSettings["UseChemicalCompositionForMinerals"];
            _useChemicalCompositionForMinerals = string.IsNullOrEmpty(useChemicalCompositionSetting) ? Array.Empty<string>() : useChemicalCompositionSetting.Split(',');
        }

        #endregion

        #region Public Methods

        public void Initialise(IXRayDbContextFactory contextFactory)
        {
            InitialiseImpl(contextFactory, null, null, true);
        }

        [Obsolete]
        public void InitialiseForUnitTests(IXRayDbContextFactory contextFactory,
            ISemConfiguration semConfiguration, RecipeId recipeId = null)
        {
            InitialiseImpl(contextFactory, semConfiguration, recipeId, false);
        }

        private void InitialiseImpl(IXRayDbContextFactory contextFactory, ISemConfiguration semConfiguration,
            RecipeId recipeId, bool throwIfNoTilesetsPresent)
        {
            lock (_obj)
            {
                _welterenMineralAnalyser = _welterenMineralAnalyserFactory();

                // The per-thread copies are disposed and the ThreadLocal is rebuilt before
                // _elementAnalyser is replaced. Any copy made from the old analyser is dropped,
                // and later copies are made from the new one.
                ClearElementAnalysers(true);
                _elementAnalyser?.Dispose();
                _elementAnalyser = _elementAnalyserFactory();

                MineralDatabase = _mineralDatabaseFactory();

                IMineralEndMemberClamp endMemberClamp = _mineralDatabaseEndMemberClampFactory();

                double measurementMnFwhmKv;
                Guid tilesetId;

                using (IXRayDbContext context = contextFactory.Connect(DbConnectMode.ReadOnly))
                {
                    {
                        // With no tilesets, initialisation is allowed only for a reference
                        // database. That path needs a SEM configuration and falls back to the
                        // first recipe and a fixed 0.130 keV Mn FWHM.
                        if (context.TileSets.Any() == false)
                        {
                            if (throwIfNoTilesetsPresent)
                            {
                                throw new NotSupportedException(
                                    "You can only apply sum-spectrum computations on a dataset with tilesets");
                            }

                            // we must be configuring a reference database only, in which case we need to create one

                            measurementMnFwhmKv = 0.130;

                            EdsSkywalkerCalibration = null;

                            tilesetId = Guid.Empty;

                            if (semConfiguration == null)
                            {
                                throw new ArgumentNullException(nameof(semConfiguration),
                                    "Cannot be null for reference database initialisation");
                            }

                            // We just use a default recipe here
                            if (recipeId == null)
                            {
                                // First throws if the database holds no recipes.
                                recipeId = context.RecipesList.AsNoTracking().First().Id;
                            }
                        }
                        else
                        {
                            TileSet tileSet = context.TileSets.First();
                            tilesetId = tileSet.Id;
                            // A missing MnFWHMKeV is stored as 0.0, which is later written into
                            // every quantified spectrum.
                            measurementMnFwhmKv = tileSet.MnFWHMKeV ?? 0.0;
                            recipeId = tileSet.ClassifiedRecipeId;
                            semConfiguration = tileSet.SemConfiguration;
                            EdsSkywalkerCalibration =
                                EdsCalibrationPersistence.LoadCalibrationFromDatabase(context, tilesetId);
                        }

                        // This stores TilesetId and the ranges, so it must run before any
                        // quantification. In the no-tileset path TilesetId becomes Guid.Empty.
                        StoreTilesetAndCompositionalRanges(context, tilesetId, measurementMnFwhmKv,
                            throwIfNoTilesetsPresent);

                        SystemCalibration systemCalibration = new SystemCalibration(measurementMnFwhmKv, 1);
                        IEdsDetectorCalibration xRayCalibration =
                            EdsCalibrationPersistence.LoadCalibrationFromDatabase(context, tilesetId);

                        IMineralReferenceData mineralReferenceData =
                            _mineralReferenceDataLoaderFactory
                                .CreateFromResultsDatabase() // Call Factory.CreateFromResultsDatabase() to obtain an instance of IMineralReferenceDataLoader
                                .LoadRecipeAndComputeVariations(context, recipeId, semConfiguration);

                        // Reference data is applied to the analysers before the mineral database
                        // is updated and ranges are enabled. The flatten engine built next reads
                        // that database.
                        mineralReferenceData.ApplyToAnalyzers(_welterenMineralAnalyser, _elementAnalyser,
                            systemCalibration, xRayCalibration);
                        mineralReferenceData.UpdateMineralDatabase(MineralDatabase);

                        MineralDatabase.SetAllCompositionalRangesEnabled();

                        CompositionalFlattenEngine =
                            new CompositionalFlattenEngine(MineralDatabase, endMemberClamp);

                        // The FWHM passed to the solid-solution service comes from the element
                        // analyser's detector calibration after the reference data is applied, not
                        // from the tileset. It is null when the calibration has none.
                        VoltageKv edsXraydetectorMnFWHMeV =
                            _elementAnalyser.EdsXrayDetectorCalibration.CurrentMnFwhmKv.HasValue
                                ? StronglyTypedDouble<VoltageKv>.Create(_elementAnalyser.EdsXrayDetectorCalibration
                                    .CurrentMnFwhmKv.Value)
                                : null;
                        SolidSolutionCalculationService = new SolidSolutionCalculationService(CompositionalFlattenEngine)
                        {
                            EdsSkywalkerCalibration = EdsSkywalkerCalibration,
                            MnFwhm = edsXraydetectorMnFWHMeV
                        };
                    }
                }

                // This is set last, so WaitForInitialisation succeeds only after every field above
                // is populated. An exception partway leaves _initialised unchanged.
                _initialised = true;
            }
        }

        private void StoreTilesetAndCompositionalRanges(IXRayDbContext context, Guid tilesetId, double mnFwhmKv,
            bool throwIfNotTilesetsArePresent)
        {
            if (context.TileSets.Any() == false)
            {
                if (throwIfNotTilesetsArePresent)
                {
                    throw new NotSupportedException(
                        "You can only apply sum-spectrum computations on a dataset with tilesets");
                }
            }

            TilesetId = tilesetId;
            MeasurementMnFwhmKv = mnFwhmKv;

            AllCompositionalRanges = context.CompositionalRanges
                .Include(o => o.SolidSolutionCompositionalRangeDefinition)
                .Include(o => o.SolidSolutionCompositionalRangeDefinition.SolidSolution)
                .ToList();

            UnclassifiedCompositionalRangeId = SolidSolutionCompositionalRangeId.Unclassified;
        }

        /// <summary>
        /// It is used in a testing context to get an analogue of the type of data that the main application provides
        /// when calling sum spectrum quantification methods
        /// </summary>
        /// <param name="dbContext">database context given usually by the main application's API ReportDbContext</param>
        /// <param name="mineralDatabase">void mineral database instance retrieved in main application by</param>
        /// <param name="welterenMineralAnalyser">instance of WelterenMineralAnalyzer retrieved from Autofac triplet via Microsoft IoC</param>
        /// <param name="elementAnalyser">used instance of ElementalAnalyzer retrieved directly via Microsoft IoC</param>
        /// <param name="tileSetId">default value Guid.NewGuid()</param>
        /// <param name="mnFWHMKeV">Manganese full width at half maximum</param>
        /// <param name="edsXraySkywalkerCalibration">IEdsDetectorCalibration created from SystemCalibration using Offset65 and Gain91</param>
        public void InitialiseFromExternalAnalyser(IXRayDbContext dbContext, IMineralDatabase mineralDatabase,
            IWelterenMineralAnalyser welterenMineralAnalyser, IElementalAnalyser elementAnalyser,
            System.Guid tileSetId, double mnFWHMKeV, IEdsDetectorCalibration edsXraySkywalkerCalibration)
        {
            lock (_obj)
            {
                // The tileset check runs first, so a context without tilesets throws before any
                // analyser or database is replaced.
                StoreTilesetAndCompositionalRanges(dbContext, tileSetId, mnFWHMKeV, true);

                _welterenMineralAnalyser = welterenMineralAnalyser;
                MineralDatabase = mineralDatabase;

                ClearElementAnalysers(true);
                // A copy is stored, so the caller's analyser is not disposed later by this
                // service. The caller's welterenMineralAnalyser is kept by reference and only nulled
                // on Dispose.
                _elementAnalyser = elementAnalyser.CreateCopy();

                IMineralEndMemberClamp endMemberClamp = _mineralDatabaseEndMemberClampFactory();
                CompositionalFlattenEngine = new CompositionalFlattenEngine(MineralDatabase, endMemberClamp);

                // quant view model requires this object to be populated for services to perform calibration in sum spectrum calc engine 
                SolidSolutionCalculationService = new SolidSolutionCalculationService(CompositionalFlattenEngine)
                {
                    EdsSkywalkerCalibration = edsXraySkywalkerCalibration,
                    MnFwhm = StronglyTypedDouble<VoltageKv>.Create(mnFWHMKeV)
                };

                _initialised = true;
            }
        }

        /// <summary>
        /// Call this method to determine if we are initialised, else we may end up waiting a while
        /// for the global data to be ready
        /// </summary>
        public void WaitForInitialisation()
        {
            lock (_obj)
            {
                if (!_initialised)
                {
                    // This does not wait; it throws at once if initialisation has not finished.
                    throw new NullReferenceException(
                        "You haven't called 'Initialise' on this object yet so you can't use it until it is ready");
                }
            }
        }

        /// <summary>
        /// Perform the quantification on this spectrum data using the current machine configuration and calibration
        /// </summary>
        /// <param name="rawSolidSolutionCompositionalRangeId">The compositional range id to use as the sum spectrum category (found via sum spectrum classification, or manual selection)</param>
        /// <param name="sumSpectrum">The sum spectrum spectrum data</param>
        /// <returns>An analysis for storage or further processing</returns>
        public SumSpectrumAnalysis ComputeElementQuant(Guid rawSolidSolutionCompositionalRangeId,
            EmsSpectrum sumSpectrum)
        {
            WaitForInitialisation();
            return ComputeElementQuant(rawSolidSolutionCompositionalRangeId, sumSpectrum, (IEnumerable<int>)null);
        }

        public SumSpectrumAnalysis ComputeElementQuantFromTheoreticalBasis(Guid rawSolidSolutionCompositionalRangeId)
        {
            WaitForInitialisation();
            return ComputeElementQuant(rawSolidSolutionCompositionalRangeId, (EmsSpectrum)null, null);
        }

        public SumSpectrumAnalysis RecomputeElementQuant(Guid selectedCompositionalRangeId,
            EmsSpectrum spectrumForQuantification, IEnumerable<int> selectedElements)
        {
            WaitForInitialisation();
            return ComputeElementQuant(selectedCompositionalRangeId, spectrumForQuantification, selectedElements);
        }

        private SumSpectrumAnalysis ComputeElementQuant(Guid selectedCompositionalRangeId,
            EmsSpectrum spectrumForQuantification, IEnumerable<int> selectedElementsList)
        {
            // The sum spectrum's Mn resolution is forced to the value stored from the tileset, so
            // identification uses the same FWHM as the SEM measurement. This changes the caller's
            // spectrum object in place.
            spectrumForQuantification?.OverwriteMnResolution(MeasurementMnFwhmKv);

            SelectedElementSet selectedElementSet;
            HashSet<int> selectedElements;
            if (selectedElementsList == null || selectedElementsList.Any() == false)
            {
                selectedElementSet = SelectedElementSet.AutomaticallyChooseFromMineralDefinition;
                selectedElements = new HashSet<int>();
            }
            else
            {
                selectedElementSet = SelectedElementSet.ForceToSelectedElementsOnly;
                selectedElements = new HashSet<int>(selectedElementsList);
            }

            // UnclassifiedCompositionalRangeId is set only by StoreTilesetAndCompositionalRanges.
            // Calling this before initialisation throws NullReferenceException here. The public
            // entry points call WaitForInitialisation first to avoid that.
            if (selectedCompositionalRangeId == UnclassifiedCompositionalRangeId.CompositionalRange.Id)
            {
                // there is only a sum spectrum associated with the unclassified category, the reason is to that
                // unclassified sum spectrum still require a reference id for where the spectrum sits in
                // the compositional range database
                return GenerateUnclassifiedResult(spectrumForQuantification);
            }

            CompositionalRange compositionalRange = AllCompositionalRanges.FirstOrDefault(cr =>
                cr.Id == selectedCompositionalRangeId);
            if (compositionalRange == null)
            {
                // An id that matches no range loaded at initialisation gives null rather than
                // throwing. Callers must handle a null result.
                return null;
            }

            SumSpectrumAnalysis result = new SumSpectrumAnalysis
            {
                CompositionalRangeId = compositionalRange.GetTypeSafeId
            };

            // The species position must be known before the reference spectrum, density and assay
            // are calculated, because all three are evaluated at that position.
            var speciesPositionAndCounts = ComputeSpeciesPositionWithinSolidSolution(result.CompositionalRangeId, spectrumForQuantification);
            result.TotalCounts = speciesPositionAndCounts.TotalCounts;
            result.SpeciesPosition = speciesPositionAndCounts.SpeciesPosition;

            result.RangeReferenceSpectrum =
                SolidSolutionCalculationService.CalculateReferenceSpectrum(MineralDatabase,
                    result.CompositionalRangeId, result.SpeciesPosition);
            result.Density = SolidSolutionCalculationService.SolidSolutionDensity(MineralDatabase,
                result.CompositionalRangeId, result.SpeciesPosition);
            result.RangeReferenceAssay = SolidSolutionCalculationService.CalculateReferenceAssay(MineralDatabase,
                result.CompositionalRangeId, result.SpeciesPosition);

            string spectrumAsEmsEncodedString = GetSumSpectrumAsEmsEncodedString(spectrumForQuantification, result);

            // build the element quantification set
            Composition assay = BuildElementQuantificationSet(selectedElements, selectedElementSet, result);

            SpectrumForClassification sumSpectrum =
                new SpectrumForClassification(result.RangeReferenceSpectrum);

            Dictionary<int, double> elementalAssay = null;
            // Any exception during quantification, including one from GetSpeciesPosition, leaves
            // an empty assay. The result then stores no DatabaseAssay rows instead of failing.
            try
            {
                // Try and perform quantification on the sum spectrum - if it fails we will just got for the reference (theoretical) composition            
                string sumSpectrumFullName = compositionalRange.EncompassingSolidSolution.AsString + " - " +
                                             compositionalRange.Name;
                if (spectrumForQuantification == null)
                {
                    result.RawNanominComposition = null;
                    // With no spectrum, only reference elements above 0% are kept. For example, a
                    // reference of {Fe: 46.5, S: 53.5, Cu: 0} stores Fe and S only.
                    elementalAssay = result.RangeReferenceAssay
                        .Where(kvp => kvp.Value.ElementWeightPercentage > 0)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ElementWeightPercentage);
                }
                else
                {
                    result.RawNanominComposition =
                        _elementAnalyserTls.Value.AnalyseSpectrumAgainstMineralStandard(
                            spectrumForQuantification.SpectrumForClassification,
                            sumSpectrum, // this is the full sum spectrum formed from the summation of input spectra, of the correct category is must not be the *same* sum spectrum,
                            assay, MinimumSiliconWeightPercentThreshold, sumSpectrumFullName, out _);

                    if (IsTheoricalCompositionRequiered(compositionalRange))
                    {
                        elementalAssay = ApplyTheoricalComposition(result);
                    }
                    else
                    {
                        elementalAssay = result.RawNanominComposition.MineralComposition
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ElementWeightPercentage);
                    }

                    // Selected elements that the analyser dropped are added with 0%, so every
                    // element the caller asked for appears in the result and in DatabaseAssay.
                    if (selectedElementsList != null)
                    {
                        foreach (var selectedElement in selectedElementsList.Where(selectedElement =>
                                     elementalAssay.ContainsKey(selectedElement) == false))
                        {
                            elementalAssay.Add(selectedElement, 0.0);
                        }
                    }
                }
            }
            catch (Exception)
            {
                elementalAssay = new Dictionary<int, double>();
            }
         
            result.ElementalWeightPercent = elementalAssay;
            result.DatabaseAssay = result.ElementalWeightPercent.Select(kvp =>
                new CompositionalRangeAssay(compositionalRange, TilesetId, kvp.Key, kvp.Value)).ToList();
            result.DatabaseSpectrumForStorage =
                new SumSpectrumMetadata(TilesetId, compositionalRange, spectrumAsEmsEncodedString,
                    result.TotalCounts, result.Density);
            return result;
        }
        
        public bool IsTheoricalCompositionRequiered(CompositionalRange compositionalRange)
        {
            string currentCategoryId = compositionalRange?.SolidSolutionCompositionalRangeDefinition?.SolidSolution?.Category?.CategoryParent?.CategoryId;
            // The match is made on the parent category id against the comma-split config list.
            // Entries are not trimmed, so "A, B" only matches "A" and " B".
            return string.IsNullOrEmpty(currentCategoryId) == false && _useChemicalCompositionForMinerals.Contains(currentCategoryId);
        }

        /// <summary>
        /// Reference elements keep their DB ratios, scaled into the share left after the measured
        /// extra elements. Measured elements that also appear in the reference are ignored. For
        /// example, if extra elements sum to 8, differential is 92 and a 46.5% reference Fe becomes
        /// 92*46.5/100 = 42.78.
        /// </summary>
        public Dictionary<int, double> ApplyTheoricalComposition(SumSpectrumAnalysis result)
        {
            // Normalize WelterenMin data in fonction from the Chemical compound percentile of Element
            Dictionary<int, double> normalized = new Dictionary<int, double>();

            // Elements and percentile comming from CompoundDefinition file
            Dictionary<int, double> fixedElementalAssay = result.RangeReferenceAssay.Where(kvp => kvp.Value.ElementWeightPercentage > 0).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ElementWeightPercentage);

            // Elements and percentile computed from NM found over classification
            Dictionary<int, double> elementalAssay = result.RawNanominComposition.MineralComposition.Where(kvp => fixedElementalAssay.ContainsKey(kvp.Key) == false).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ElementWeightPercentage);

            // Scaling ratio defined by extra percentile of all element still present on the NMF compared 
            // to the total of the Element present the fixed element list from the DB
            //
            // ex.: Pyrite NMF will be 52% while the total of its Element are only 47%
            // giving us a ratio of to apply on every element not take from the DB to
            // take em into account without modifying the fixed percentage. (((100-47)*0.91666666666666663)/100
            double differential = 100 - elementalAssay.Sum(kvp => kvp.Value);

            foreach (KeyValuePair<int, double> kvp in fixedElementalAssay)
            {
                normalized[kvp.Key] = (differential * kvp.Value / 100);
            }

            // AddRange is assumed to add each key of elementalAssay. No key can collide here,
            // because elementalAssay excludes every key already in fixedElementalAssay.
            normalized.AddRange(elementalAssay);

            return normalized;
        }

        private SpeciesPositionAndCounts ComputeSpeciesPositionWithinSolidSolution(
            SolidSolutionCompositionalRangeId compositionalRangeId, EmsSpectrum spectrumForQuantification)
        {
            //computer species position
            SpeciesPositionAndCounts newObj;
            // TotalCounts of 1 with no spectrum gives the theoretical result a non-zero count.
            newObj.SpeciesPosition = null;
            newObj.TotalCounts = 0;

            if (spectrumForQuantification == null)
            {
                newObj.SpeciesPosition = CompositionalFlattenEngine.CalculateMidpoint(compositionalRangeId);
                newObj.TotalCounts = 1;
            }
            else
            {
                newObj.SpeciesPosition = GetSpeciesPosition(compositionalRangeId, spectrumForQuantification, false);
                // A null position, where no recipe mineral matched, falls back to the range
                // midpoint, so later reference calculations always get a position.
                if (newObj.SpeciesPosition == null)
                {
                    newObj.SpeciesPosition = CompositionalFlattenEngine.CalculateMidpoint(compositionalRangeId);
                }

                newObj.TotalCounts = spectrumForQuantification.TotalCounts;
            }

            return newObj;
        }

        private Composition BuildElementQuantificationSet(ISet<int> selectedElements,
            SelectedElementSet selectedElementSet, SumSpectrumAnalysis result)
        {
            // Optimized central component build element input list from reference sum spectrum to be quantified in function of element detection limit
            SortedList<int, ElementalData> referenceAssay = new SortedList<int, ElementalData>();
            foreach (var kvp in result.RangeReferenceAssay)
            {
                int element = kvp.Key;
                ElementalData reference = kvp.Value;

                // In automatic mode every reference element is kept. In forced mode a reference
                // element is kept only if it was selected or is at or above the silicon threshold,
                // 0.1% by default.
                if (selectedElementSet != SelectedElementSet.ForceToSelectedElementsOnly ||
                    selectedElements.Contains(element) ||
                    reference.ElementWeightPercentage >= MinimumSiliconWeightPercentThreshold)
                {
                    referenceAssay.Add(element, reference);
                }
            }

            if (selectedElementSet == SelectedElementSet.ForceToSelectedElementsOnly)
            {
                foreach (int selectedElement in selectedElements)
                {
                    if (referenceAssay.ContainsKey(selectedElement) == false)
                    {
                        // Selected elements missing from the reference get a zero placeholder, so
                        // the analyser still quantifies them.
                        referenceAssay.Add(selectedElement,
                            new ElementalData(new ZafFactor(0, 0, 0), new PeakComposition(default(ElementalPeak), 0), 0));
                    }
                }
            }

            return new Composition
            {
                MineralComposition = referenceAssay
            };
        }

        /// <summary>
        /// sum spectrum is stored for per-analysis reference and comparison with
        /// sum spectrum from identical ranges 
        /// </summary>
        private static string GetSumSpectrumAsEmsEncodedString(EmsSpectrum spectrumForQuantification,
            SumSpectrumAnalysis result)
        {
            // With no measured spectrum, the theoretical reference spectrum is stored under the
            // range's unique name, so that every analysis still has a spectrum string.
            if (spectrumForQuantification == null)
            {
                double? sum = null;

                string suggestedName = result.CompositionalRangeId.AsUniqueString();
                EmsSpectrum newSpectrum =
                    new EmsSpectrum(result.RangeReferenceSpectrum, sum, suggestedName);
                return newSpectrum.GetSpectrumAsEmsFormat();
            }

            return spectrumForQuantification.GetSpectrumAsEmsFormat();
        }

        private SumSpectrumAnalysis GenerateUnclassifiedResult(EmsSpectrum spectrumData)
        {
            double unclassifiedCompositionalRangeDensity = MineralDatabase.UnclassifiedDensity;
            var spectrumAsEmsEncodedString = spectrumData.GetSpectrumAsEmsFormat();

            return new SumSpectrumAnalysis
            {
                DatabaseAssay = new List<CompositionalRangeAssay>(),
                DatabaseSpectrumForStorage = new SumSpectrumMetadata(
                    TilesetId, UnclassifiedCompositionalRangeId.CompositionalRange, spectrumAsEmsEncodedString, 1,
                    unclassifiedCompositionalRangeDensity),
                CompositionalRangeId = UnclassifiedCompositionalRangeId,
                TotalCounts = 1,
                Density = unclassifiedCompositionalRangeDensity
            };
        }

        public IMineralCombinationMatch AnalyseSpectrumAsMineral(SolidSolutionCompositionalRangeId id,
            ISpectrumForClassification<long> spectrum, bool applyUnknownFilter)
        {
            IEnumerable<SolidSolutionName> disallowedSolidSolutions =
                _welterenMineralAnalyser.EnabledSolidSolutions.Where(ss => ss != id.SolidSolutionName);

            return _welterenMineralAnalyser.AnalyseSpectrumWithMineralConstraint(spectrum, disallowedSolidSolutions,
                applyUnknownFilter);
        }

        public PointSingle GetSpeciesPosition(
            SolidSolutionCompositionalRangeId compositionalRangeId,
            ISpectrumForClassification<long> sumSpectrumForClassification,
            bool clampMineralCompositionToEndMembersIfSufficientlyClose)
        {
            // The unclassified range and ranges with no mineral vertices have no defined position.
            // The uninitialised position is returned instead of analysing.
            if (compositionalRangeId.CompositionalRange ==
                SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange)
            {
                return CompositionalFlattenFactory.UninitialisedPosition;
            }

            if (compositionalRangeId.CompositionalRange.SolidSolutionCompositionalRangeDefinition.MineralVertices
                .Any() == false)
            {
                return CompositionalFlattenFactory.UninitialisedPosition;
            }

            IMineralCombinationMatch match = null;
            // Analyses take the read lock so they can run in parallel. The relaxed retry below
            // takes the write lock because it changes shared analyser settings, and no other
            // analysis may see those settings meanwhile.
            using (new DisposableReadLock(_readWriteLock))
            {
                match = AnalyseSpectrumAsMineral(compositionalRangeId, sumSpectrumForClassification, false);
            }

            if (match == null)
            {
                using (new DisposableWriteLock(_readWriteLock))
                {
                    var welterenMineralSettings = _welterenMineralAnalyser.Settings;
                    // Settings is read again, not copied from welterenMineralSettings; if it returns a
                    // struct or a fresh object, welterenMineralSettings still holds the pre-relaxation
                    // values that are restored on line 687.
                    WelterenMineralSettings newSettings = _welterenMineralAnalyser.Settings;

                    // The retry drops the unclassified match threshold and minimum concentration
                    // to zero and sets the fewer-minerals factor to 1.0, so a spectrum that
                    // matched nothing on the first pass can still produce a match.
                    newSettings.UnclassifiedSpectralMatchThreshold = 0.0;
                    newSettings.AllowFewerMineralsPerSpectrumFactor = 1.0;
                    newSettings.MinimumMineralConcentrationPerSpectrum = 0.0;
                    _welterenMineralAnalyser.Settings = newSettings;

                    match = AnalyseSpectrumAsMineral(compositionalRangeId, sumSpectrumForClassification, false);
                    // The original settings are put back inside the write lock. If
                    // AnalyseSpectrumAsMineral throws, this line is skipped and the relaxed
                    // settings remain on the shared analyser.
                    _welterenMineralAnalyser.Settings = welterenMineralSettings;
                }
            }

            if (match == null)
            {
                // If this fails the only reason it failed is there is no minerals in the recipe that produces a
                // valid match.
                return null;
            }

            return Compute2DPositionForComposition(compositionalRangeId, match.MineralCompositionsNormalized,
                clampMineralCompositionToEndMembersIfSufficientlyClose);
        }

        public PointSingle Compute2DPositionForComposition(
            SolidSolutionCompositionalRangeId compositionalRangeId,
            IReadOnlyDictionary<MineralVariationId, double> rawNanominCompositionNormalized,
            bool clampMineralCompositionToEndMembersIfSufficientlyClose)
        {
            CompositionalFlattenEngine.ComputeSolidSolutionComposition(rawNanominCompositionNormalized,
                out var compositionResultsWithinSolidSolution, clampMineralCompositionToEndMembersIfSufficientlyClose);

            if (compositionResultsWithinSolidSolution.Any() == false)
            {
                return null;
            }

            // Single throws if the flattener returned results for more than one solid solution.
            // Exactly one result is expected, and it must name the classified solid solution.
            if (compositionResultsWithinSolidSolution.Single().Key.SolidSolutionName !=
                compositionalRangeId.SolidSolutionName)
            {
                // shouldn't happen, but if it does it means we will be screwed bcos the WelterenMin analysis has determined
                // the composition is somewhere completely unexpected so doesn't match the already cluster (and classified) compositional range
                // so we will not run that here
                throw new Exception(string.Format(
                    "Expected to find the solid solution name {0} taken from the sum spectrum match the classified solid solution name {1} but it didn't",
                    compositionalRangeId.SolidSolutionName,
                    compositionResultsWithinSolidSolution.Single().Key.SolidSolutionName));
            }

            return compositionResultsWithinSolidSolution.Single().Value.Position;
        }

        /// <summary>
        /// Clears all element analysers used during classification. This is necessary when termination is complete (to
        /// free up unmanaged memory), but when we need them again we re-create them. If the analyser is not recreated the
        /// object will report a an error.
        /// </summary>
        /// <param name="recreateAfterClear"></param>
        private void ClearElementAnalysers(bool recreateAfterClear)
        {
            // _obj is already held when this is called from InitialiseImpl,
            // InitialiseFromExternalAnalyser and Dispose. Monitor locks are re-entrant, so nesting
            // is allowed here.
            lock (_obj)
            {
                if (_elementAnalyserTls != null)
                {
                    foreach (IElementalAnalyser analyzer in _elementAnalyserTls.Values)
                    {
                        analyzer.Dispose();
                    }
                }

                _elementAnalyserTls?.Dispose();

                // With recreateAfterClear false, as in Dispose, the field becomes null and any
                // later quantification through _elementAnalyserTls.Value fails.
                _elementAnalyserTls = recreateAfterClear
                    ? new ThreadLocal<IElementalAnalyser>(() => _elementAnalyser.CreateCopy(), true)
                    : null;
            }
        }

        #endregion

        #region IDisposable methods

        public void Dispose()
        {
            lock (_obj)
            {
                if (!_disposed)
                {
                    // The flag is set first, so repeated Dispose calls do nothing. The service
                    // cannot be re-initialised into a usable state afterwards, because the
                    // per-thread analysers are not recreated.
                    _disposed = true;
                    _welterenMineralAnalyser = null;

                    _elementAnalyser?.Dispose();
                    _elementAnalyser = null;

                    ClearElementAnalysers(false);
                }
            }
        }

        #endregion
    }
}
