/*
 * Runs one full classification of a measurement into its results database, from particle splitting
 * through per-pixel spectrum classification to histograms, elemental deportment and a completion
 * log. Analyse drives the sequence. It prepares the results folder and database and copies the
 * recipe. It then loads or re-splits particles, and inside one transaction builds image pyramids,
 * runs the classification passes through AnalyseAndProcess and writes secondary lists. The
 * reclassify actions read from the tileset live in one dictionary that later helpers add to and
 * remove from, so the order of those calls decides which porosity and splitting work happens.
 * Background tasks for porosity, the BSE histogram, element images and pyramid rendering are
 * joined before results are saved, and Dispose joins the two stored tasks again before releasing
 * resources.
 */
using CommonServiceLocator;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.Copying;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using ImageProcessing.ParticleProcessing.EdgeParticles;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using static Rendario.Applications.WelterenMineral.BasicTypes.Models.Recipe;
using Welteren.Math.CurveFitting;
using Welteren.SpectrumProcessing;
using Welteren.SpectrumProcessing.Types;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.Disposable;
using WelterenMineralModel.Classification;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.RawAccess;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.Reporting;
using WelterenMineralModel.Reporting.SecondaryLists;
using Welteren.Report.Types;
using WelterenMineralModel.SampleProperties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using static MoreLinq.Extensions.BatchExtension;
using WelterenMineralModel.Measurements.ElementQuant;
using WelterenMineralModel.Measurements.SumSpectrum;

namespace WelterenMineralModel.Measurements
{
	/// <summary>
	/// Holds state that only exists while Analyse runs: the image builder, the porosity and pyramid
	/// tasks, and the recipe-derived reduction and low-count settings are assigned part way through
	/// Analyse and read by the private methods it calls afterwards, so those methods depend on
	/// Analyse having reached the point that sets them.
	/// </summary>
	public class MeasurementAnalyser: IDisposable
	{
		/// <summary>
		/// Autofac delegate factory: the listed arguments are supplied by the caller and every
		/// other constructor dependency is resolved from the container; the Owned wrapper makes the
		/// caller responsible for disposing the analyser and its lifetime scope.
		/// </summary>
		public delegate Autofac.Features.OwnedInstances.Owned<MeasurementAnalyser> Factory(
			Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements.IMeasurementDataSource measurementDataSource,
			IMineralDatabase mineralDatabase,
			IElementDatabase elementDatabase,
			IWelterenMineralAnalyser mineralAnalyser,
			IElementalAnalyser elementAnalyser,
			IDemonstrationSecondaryListFactoryFactory copperSulfideSecondaryListFactoryFactory,
			Func<IRawPyramidAccess> bsePyramidFunc);

		/// <summary>
		/// Supplies the tileset id, data folder and pyramid folder used throughout; the tileset id
		/// from here is the key for every results-database lookup in this class.
		/// </summary>
		protected readonly Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements.IMeasurementDataSource _measurementDataSource;

		/// <summary>
		/// Read once per instance from configuration with a default of 0.01 kV and clamped to at
		/// least zero, so a negative setting becomes 0 and then any recomputed Mn FWHM is written
		/// back, because the absolute difference is always at least zero.
		/// </summary>
		VoltageKv MnFwhmThresholdForUpdate { get; } =
			StronglyTypedDouble<VoltageKv>.Create(Math.Max(0.0, ConfigurationParameterParser.GetDouble("Classification.UpdateMnFwhmKv.DeltaRequired", 0.01)));

		/// <summary>
		/// Defaults to the logical processor count and sets both the size of each task scheduler
		/// and the parallel loop's maximum degree of parallelism.
		/// </summary>
		public int ClassificationThreadCount { get; private set; } = Environment.ProcessorCount;

		/// <summary>
		/// Shared by every classification pass; its Settings are replaced with each pass's settings
		/// before that pass runs, and its calibration can be reapplied between passes, so its state
		/// after Analyse reflects the last pass that ran.
		/// </summary>
		public IWelterenMineralAnalyser WelterenMineralAnalyser { get; set; }

		private readonly IMeasurementData _measurementData;

		private readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;

		private readonly IElementalAnalyser _elementAnalyser;

		private readonly IResultImagesBuilderFactory _resultImageBuilderFactory;

		private readonly IRecipeCopier _recipeCopier;

		private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;

		private readonly Func<IRawPyramidAccess> _bsePyramidFunc;
		private readonly IMineralDatabase _mineralDatabase;

		private readonly IMineralEndMemberClamp _mineralEndMemberClamp;

		private readonly IElementDatabase _elementDatabase;

		/// <summary>
		/// Created inside the results transaction in Analyse; null before that, which is why
		/// Dispose and the finally block use null-conditional calls.
		/// </summary>
		private IResultImagesBuilder _resultImagesBuilder;

		/// <summary>
		/// Started after classification and left running while the transaction commits; joined
		/// later in Analyse and again in Dispose.
		/// </summary>
		private Task _pyramidRenderingTask;

		/// <summary>
		/// Holds either a completed task, when no porosity action was requested, or a long-running
		/// porosity job; grain segmentation only starts after it is joined.
		/// </summary>
		private Task _porosityGenerationTask;

		private readonly IPreAnalysisChecker _preAnalysisChecker;

		private readonly IElementalDeportmentFactory _deportmentFactory;

		private readonly ISecondaryListEngine _secondaryListEngine;
		private readonly IPeakFit _peakFitter;
		private readonly ICurveFitFactory _curveFitFactory;
		/// <summary>
		/// The recipe-derived settings here and below are copied from the recipe loader just before
		/// TryAnalyseAllSpectra, which reads them to choose and configure the classification
		/// passes.
		/// </summary>
		private SpatialReductionSettings _spatialReductionSettings;
		private GlobalMineralReductionSettings _globalMineralListReductionSettings;
		private readonly IPeakAlignmentResampler _peakAlignmentResampler;
		/// <summary>
		/// Built once in the constructor from the same mineral database and end-member clamp that
		/// the classification passes receive.
		/// </summary>
		private CompositionalFlattenEngine _compositionalFlattenEngine;
		private bool _removeLowCountXrays;
		private double _lowCountPhotonThreshold;
		private readonly ISumSpectrumElementQuantificationService _sumSpectrumQuantService;
		private readonly IPorosityService _porosityService;
		private readonly IPyramidRenderer _pyramidRenderer;
		private readonly IFileSystem _fileSystem;
		private readonly IElementalRequantificationPass _elementalRequantificationPass;

		public MeasurementAnalyser(Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements.IMeasurementDataSource measurementDataSource,
			IMeasurementData measurementData,
			IMineralDatabase mineralDatabase,
			IMineralEndMemberClamp mineralEndMemberClamp,
			IElementDatabase elementDatabase,
			IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory,
			IWelterenMineralAnalyser mineralAnalyser,
			IElementalAnalyser elementAnalyser,
			IResultImagesBuilderFactory resultImageBuilderFactory,
			IRecipeCopier recipeCopier,
			IXRayDbContextFactoryFactory dbContextFactoryFactory,
			Func<IRawPyramidAccess> bsePyramidFunc,
			IPreAnalysisChecker preAnalysisChecker,
			IElementalDeportmentFactory deportmentFactory,
			ISecondaryListEngine secondaryListEngine,
			ISumSpectrumElementQuantificationService sumSpectrumQuantService,
			IPorosityService porosityService,
			IPeakFit peakFitter,
			ICurveFitFactory curveFitFactory,
			IPeakAlignmentResampler peakAlignmentResampler,
			IPyramidRenderer pyramidRenderer,
			IFileSystem fileSystem,
			IElementalRequantificationPass elementalRequantificationPass)
		{
			// Guards run in order: a null data source, measurement files that fail verification,
			// and a missing calibration each throw before any field is assigned, so a constructed
			// analyser always has a calibration to load.
			if (measurementDataSource == null) throw new ArgumentNullException(nameof(measurementDataSource));

			string errorMessage;
			// The verifier fills errorMessage, which is appended to the exception text so the
			// caller sees the specific data problem.
			if (!measurementData.VerifyFilesExistAndHaveValidData(out errorMessage))
				throw new InvalidOperationException(
					"DataLoader should not attempt to analyze a measurement if there's a problem with the data.\r\n" + errorMessage);

			if (measurementData.MeasurementCalibrationInfo == null)
				throw new InvalidOperationException(
					"DataLoader should not attempt to analyze a measurement if there's no calibration information");

			_measurementDataSource = measurementDataSource;
			WelterenMineralAnalyser = mineralAnalyser;
			_measurementData = measurementData;
			_mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
			_elementAnalyser = elementAnalyser;
			_resultImageBuilderFactory = resultImageBuilderFactory;
			_recipeCopier = recipeCopier;
			_dbContextFactoryFactory = dbContextFactoryFactory;
			_bsePyramidFunc = bsePyramidFunc;
			_preAnalysisChecker = preAnalysisChecker;
			_mineralDatabase = mineralDatabase;
			_mineralEndMemberClamp = mineralEndMemberClamp;
			_elementDatabase = elementDatabase;
			_deportmentFactory = deportmentFactory;
			_secondaryListEngine = secondaryListEngine;

			_sumSpectrumQuantService = sumSpectrumQuantService;

			_porosityService = porosityService;

			_peakFitter = peakFitter;
			_curveFitFactory = curveFitFactory;
			_peakAlignmentResampler = peakAlignmentResampler;
			_pyramidRenderer = pyramidRenderer;
			_fileSystem = fileSystem;
			_elementalRequantificationPass = elementalRequantificationPass;
			// Every other collaborator is stored as given; the flatten engine is the only object
			// the constructor creates itself.
			_compositionalFlattenEngine = new CompositionalFlattenEngine(_mineralDatabase, _mineralEndMemberClamp);
		}

		/// <summary>
		/// Returns true only when every step finishes and the completion log is written. It returns
		/// false on cancellation at any checkpoint, a failed recipe copy, a failed analyser load, a
		/// stopped classification pass or a failed log write. Exceptions from background tasks and
		/// database work propagate to the caller.
		/// </summary>
		public bool Analyse(RecipeId recipeId, IProcessedResultsFactory processedResultsFactory, IProgressDisplay progressDisplay, ManualResetEvent cancel,
			Action<double> updateScaleBar, IMessageDisplayer uiManager, IMineralReferenceDbContextFactory mreDbContextFactory, string sumSpectrumFileExtension,
			long minimumSpectrumCountForQuantification, bool? includeEdgeParticles, ICollection<Rectangle> roiRegionsToReclassify = null)
		{
			// Wall-clock start, subtracted from the finish time near the end to store the
			// classification duration in seconds.
			var startTime = DateTime.Now;
			progressDisplay.SetProgressState(ProgressStates.ParsingDataProgressState);

			// The pre-analysis check runs before anything in the results folder is deleted or
			// created.
			_preAnalysisChecker.Check(processedResultsFactory.DataFolder, recipeId, _measurementData.MeasurementSemConfiguration);

			// WaitOne(0) polls the event without blocking, so each such check costs nothing when
			// no cancellation has been signalled.
			if (cancel.WaitOne(0))
				return false;

			// A fresh id for each run, passed into the main classification pass parameters.
			var classificationId = Guid.NewGuid();

			// CanCreate creates the folder; the three replace-or-skip modes all delete previous
			// results through the factory instead; any other value falls back to creating the
			// folder.
			switch (processedResultsFactory.CanCreate)
			{
				case ProcessedResultsCreation.CanCreate:
					{
						//A directory either does not exist or does not have anything in it, ok to create.
						Directory.CreateDirectory(processedResultsFactory.DataFolder);
					}
					break;

				case ProcessedResultsCreation.DeletePreviousAndCreate:
				case ProcessedResultsCreation.SkipIfResultsExist:
				case ProcessedResultsCreation.SkipAndContinue:
					{
						processedResultsFactory.DeleteResults(true);
					}
					break;

				default:
					Directory.CreateDirectory(processedResultsFactory.DataFolder);
					break;
			}

			var processedFolder = processedResultsFactory.DataFolder;

			//Create connection to results database
			var resultsFactory = CreateDestinationContextFactory();

			// EDS calibration stored in the results database is cleared before the recipe loader
			// is built over the same factory.
			ClearCalibrationFromDb(resultsFactory, progressDisplay);

			var recipeLoader = new AsyncRecipeLoader(mreDbContextFactory, progressDisplay, recipeId, _measurementData.MeasurementCalibrationInfo,
				_measurementData.MeasurementSemConfiguration, _mineralReferenceDataLoaderFactory, resultsFactory, cancel);

			Task<bool> nanominAnalyserAssignmentTask = null;

			// Loading runs asynchronously so it overlaps with particle loading and image setup;
			// the task is only waited on just before classification, and a false result aborts
			// Analyse there.
			nanominAnalyserAssignmentTask = recipeLoader.LoadMineralogyClassificationData(_mineralDatabase, _elementDatabase, _elementAnalyser,
				WelterenMineralAnalyser);

			// Starts true and is only cleared when the previous run's particle data is complete;
			// the edge-particle check below can set it back.
			var shouldResplitParticles = true;

			double backgroundBseThreshold;
			bool skipEdgeParticles;
			var previousPorosityEnabled = false;
			StitchInformation stitchInfo;
			TileSet.MeasurementModes microscopeMode;
			MicronsPerPixel micronsPerPixel;
			Dictionary<ReclassifyActions.ReclassifyAction, string> previousRequestedReclassifyActions;
			Guid tilesetId = Guid.Empty;
			Size measurementSizePixels = Size.Empty;

			// Reads everything the rest of the run needs from the previous run's tileset in one
			// context, so later steps can change the database without losing these values.
			using (var dataSourceContext = resultsFactory.Connect(DbConnectMode.ReadWrite))
			{
				var measurementDataSource = dataSourceContext.TileSets.First();

				// A missing background threshold counts as 0 for particulation and grain building.
				backgroundBseThreshold = measurementDataSource.BackgroundBseThreshold ?? 0;
				// Porosity counts as previously enabled only if an earlier run recorded a
				// classified recipe and that recipe's effective porosity setting was enabled.
				previousPorosityEnabled = measurementDataSource.ClassifiedRecipeId != null &&
											dataSourceContext.GetEffectivePorosityThreshold(measurementDataSource.ClassifiedRecipeId, measurementDataSource).Enabled;

				stitchInfo = dataSourceContext.GetStitchInformation(measurementDataSource);

				microscopeMode = measurementDataSource.MeasurementMode;

				micronsPerPixel =
					StronglyTypedDouble<MicronsPerPixel>.Create(measurementDataSource.BsePixelSpacingMicrons);

				skipEdgeParticles = measurementDataSource.SkipEdgeParticles ?? false;

				tilesetId = measurementDataSource.Id;

				previousRequestedReclassifyActions = measurementDataSource.RequestedReclassifyActions;

				measurementSizePixels = dataSourceContext.MeasurementSizeView.FirstOrDefault().MeasurementSizePixels;

				var particleCount = dataSourceContext.GetRowCount<MeasuredPointParticleLookup>();

				var measuredPointCount = dataSourceContext.GetRowCount<MeasuredPoint>();

				// Particles are reused only when a previous split left one lookup row per measured
				// point, e.g. 120000 lookup rows for 120000 points; zero rows or any mismatch
				// forces a resplit.
				if (particleCount != 0 && particleCount == measuredPointCount)
				{
					shouldResplitParticles = false;
				}

				var existingParticleProperties = dataSourceContext
					.ParticleProperties
					.Where(p => p.Id != Particle.BackgroundParticleId)
					.FirstOrDefault();

				// The is-double pattern is false both when no non-background particle exists and
				// when its inscribed-circle diameter is null, and either case forces a resplit.
				if (!(existingParticleProperties?.MaximumInscribedCircleDiameterMicrons is double))
				{
					//Particle properties are missing from a previous run so the particles must be split again
					shouldResplitParticles = true;
				}
			}

			// Old results are cleared before the recipe is copied, so the copied recipe is not
			// removed by the clear.
			if (!ClearMineralogyDataFromDestination(resultsFactory, progressDisplay, cancel))
				return false;

			if (!CopyRecipeFromMreToDestination(resultsFactory, recipeId, progressDisplay, cancel))
				return false;

			// Read after the recipe copy, so the porosity setting comes from the recipe now being
			// applied rather than the previous one.
			var existingPorosityThreshold = GetCurrentPorosityThresholdFromDB(recipeId, _measurementDataSource.TileSetId,
				resultsFactory);

			var existingRegionsOfInterest = GetPreviousRegionsOfInterestsFromDB(resultsFactory, _measurementDataSource.TileSetId)
				.Select(roi => roi.Rectangle).ToList();

			// Mutates previousRequestedReclassifyActions in place; the porosity, particle and
			// pyramid steps below all read this same dictionary, so this call has to come first.
			UpdateReclassificationActionsForPorosity(
				reclassificationActions: previousRequestedReclassifyActions,
				porosityMineralPreviouslyPresent: previousPorosityEnabled,
				porosityMineralNowPresent: existingPorosityThreshold.Enabled,
				previousClassifiedRegions: existingRegionsOfInterest,
				currentRegionsToClassify: roiRegionsToReclassify?.ToList() ?? new List<Rectangle>());

			// Edge-particle skipping applies only to full-field line scans; for any other mode it
			// is turned off, without affecting the resplit decision.
			if (microscopeMode != TileSet.MeasurementModes.FullFieldLineScan)
			{
				skipEdgeParticles = false;
			}
			else if (microscopeMode == TileSet.MeasurementModes.FullFieldLineScan && includeEdgeParticles != null)
			{
				// The caller's choice overrides the stored value: includeEdgeParticles false means
				// skip true, and if the stored value was false that change forces a resplit. A
				// null choice keeps the stored setting.
				var userSelectedSkipEdgeParticles = !includeEdgeParticles.Value;

				if (skipEdgeParticles != userSelectedSkipEdgeParticles)
				{
					//The edge particle setting has changed, so the particles must be split again.
					shouldResplitParticles = true;
				}
				skipEdgeParticles = userSelectedSkipEdgeParticles;
			}


			// Runs after the porosity update, which adds the clear-pyramid action whenever
			// porosity is now disabled; that action is consumed here and removed from the
			// dictionary.
			RemovePorosityPyramidIfRequired(previousRequestedReclassifyActions, resultsFactory);

			var particlesFiltered = false;
			// Both ref flags are outputs: shouldResplitParticles can turn true when no stored
			// particles are found, and particlesFiltered turns true only when edge filtering
			// actually ran.
			var particles = LoadParticlesAndSplitIfRequired(progressDisplay, resultsFactory,
				backgroundBseThreshold, stitchInfo, skipEdgeParticles, ref shouldResplitParticles, previousRequestedReclassifyActions,
				existingPorosityThreshold, ref particlesFiltered);

			// An empty result is only an error when edge filtering emptied it; an empty particle
			// array without filtering continues.
			if (particles.Length == 0 && particlesFiltered)
				throw new InvalidDataException("No Particles remaining after edge particle filtering, please verify there are particles that do not collide with the acquisition boundry or that you are including edge particles.");

			// LoadParticlesAndSplitIfRequired adds the splitting action whenever it resplits, so
			// this flag is true after any resplit as well as when it was requested before.
			var isResplittingParticles = false;
			if (previousRequestedReclassifyActions.ContainsKey(ReclassifyActions.ReclassifyAction.ParticleSplittingConfiguration))
				isResplittingParticles = true;

			var particleBuilder = new MeasuredPointParticleBuilder(resultsFactory, tilesetId);

			// Measured-point particle assignments are regenerated from the particle array before
			// any image or classification work reads them.
			particleBuilder.GenerateAndSave(particles, progressDisplay, isResplittingParticles);

			var isBseHistogramGenerated = false;

			// Built from the reference database and recipe; it collects every histogram filled
			// during the run and is saved after the transaction.
			var mineralHistogram = MineralHistograms.Create(mreDbContextFactory, recipeId,
				_measurementData.MeasurementSemConfiguration, _mineralDatabase);

			using (var destinationResultsContext = resultsFactory.Connect(DbConnectMode.ReadWrite))
			{
				// Everything up to the commit belongs to this transaction; any early return inside
				// it disposes the transaction without committing.
				using (var transaction = destinationResultsContext.OpenConnectionAndBeginTransaction())
				{
					progressDisplay.SetProgressState(ProgressStates.SavingRecipeToTileSetState);
					// Stores the tileset metadata, recipe id and classified regions through the
					// transaction's context, before images and classification that refer to them.
					SaveRecipeIdToTileSet(destinationResultsContext, recipeId, _measurementDataSource.Guid(), _measurementData);
					SaveRoiToTileSet(destinationResultsContext, _measurementDataSource.Guid(), roiRegionsToReclassify ?? new List<Rectangle>());

					// Reports the pixel spacing so the caller can size its scale bar.
					updateScaleBar.Invoke(micronsPerPixel.Value);

					if (cancel.WaitOne(0))
						return false;

					progressDisplay.SetProgressState(ProgressStates.CreateImagePyramidState);
					// The builder shares this context and transaction, so its image records commit
					// or roll back together with the classification results.
					_resultImagesBuilder = _resultImageBuilderFactory.Create(_measurementData,
						_mineralDatabase,
						_measurementDataSource,
						destinationResultsContext,
						transaction,
						measurementSizePixels,
						processedFolder,
						progressDisplay);

					if (cancel.WaitOne(0))
						return false;

					progressDisplay.SetProgressState(ProgressStates.CreatingMineralHistogramState);

					try
					{
						// Locked before blanking and generation and unlocked in the finally block,
						// so the images are released even when classification throws or returns
						// early.
						_resultImagesBuilder.LockImagesToPrepareForUpdates();
						_resultImagesBuilder.BlankImages();

						// The BSE pyramid is only rebuilt when the builder reports that its
						// pre-processed files are missing.
						if (_resultImagesBuilder.NeedToGeneratePreProcessedFiles)
						{
							progressDisplay.SetProgressState(ProgressStates.RenderBSEAndElementsProgressState);

							_measurementData.BuildBseImagePyramid(progressDisplay.UpdateProgress,
								progressDisplay.UpdatePreviewImage, _resultImagesBuilder, cancel);
						}

						if (cancel.WaitOne(0))
							return false;

						// Starts porosity work in the background using particles loaded above; it
						// is not joined until after the transaction commits.
						_porosityGenerationTask = BuildPorosityFragmentsAndPyramidsIfRequired(_measurementDataSource,
							previousRequestedReclassifyActions, particles, existingPorosityThreshold, measurementSizePixels,
							progressDisplay, roiRegionsToReclassify);

						var imageGenerationTasks = new List<Task>();


						//Generate a BSE histogram in parallel

						var bseHistogramGenerator = mineralHistogram;

						// Null when the builder starts no BSE histogram; then
						// isBseHistogramGenerated stays false and the BSE histogram is not saved
						// later.
						var bseHistogramGenerationTask = GenerateBseHistogramAsync(bseHistogramGenerator);

						if (bseHistogramGenerationTask != null)
						{
							imageGenerationTasks.Add(bseHistogramGenerationTask);
							isBseHistogramGenerated = true;
						}

						// Empty-tile state is reset before the element image task and the
						// classification passes start.
						ServiceLocator.Current.GetInstance<IEmptyTileManager>().Clear();

						nanominAnalyserAssignmentTask?.Wait();
						// A failed recipe or analyser load ends the run before any spectrum is
						// classified.
						if (!nanominAnalyserAssignmentTask.Result)
							return false;

						if (_measurementData is MapsMeasurementData mapsMeasurementData)
						{
							// Element mapping is folded into classification only when previous
							// results were explicitly invalidated.
							var shouldPerformElementalMappingDuringClassification =
								previousRequestedReclassifyActions.ContainsKey(ReclassifyActions.ReclassifyAction.InvalidatePreviousResults);

							var elementImageTask = ElementImageGenerationTask.RunElementPyramidGenerationAsync(
									destinationResultsContext,
									transaction,
									_resultImagesBuilder,
									processedFolder,
									mineralHistogram,
									mapsMeasurementData,
									cancel,
									progressDisplay,
									stitchInfo,
									shouldPerformElementalMappingDuringClassification,
									_elementalRequantificationPass,
									_elementAnalyser,
									elementalImageGenerationPassFactory: ElementalImageGenerationPassFactory.Create,
									roiRegionsToReclassify: roiRegionsToReclassify
								);

							imageGenerationTasks.Add(elementImageTask);
						}

						// Copied here because the loader only has these values once its load task
						// has finished, which the Wait above guarantees.
						_globalMineralListReductionSettings = recipeLoader.GlobalMineralListReductionSettings;
						_removeLowCountXrays = recipeLoader.RemoveLowCountXrays;
						_lowCountPhotonThreshold = recipeLoader.LowCountPhotonThreshold;
						_spatialReductionSettings = recipeLoader.SpatialReductionSettings;

						List<SolidSolutionCompositionalRangeId> allMineralsDetectedDuringClassification;

						// Runs all classification passes synchronously on this thread; it also
						// reports the detected phases and any recomputed Mn FWHM through the out
						// parameters.
						var didAnalyseAllSpectraSucceed = TryAnalyseAllSpectra(classificationId: classificationId, progressDisplay: progressDisplay,
							processedFolder: processedFolder, imageSizePixels: measurementSizePixels, bsePixelResolution: micronsPerPixel,
							cancel: cancel, destinationResultContext: destinationResultsContext, recipeId: recipeId, mineralHistogram: mineralHistogram,
							minimumSpectrumCountForQuantification: minimumSpectrumCountForQuantification,
							stitchInformation: stitchInfo, allPhasesDetected: out allMineralsDetectedDuringClassification,
							roiRegionsToReclassify: roiRegionsToReclassify,
							nanominAnalyserLoaderer: recipeLoader,
							recomputedMnFwhm: out var recomputedMnFwhm);

						if (!didAnalyseAllSpectraSucceed)
							return false;

						// Applied only if a pass recomputed the calibration and the change reaches
						// the configured threshold.
						SaveUpdatedMnResolution(destinationResultsContext, tilesetId, recomputedMnFwhm);

						// The BSE pyramid renderer uses the count-rate measured property, which
						// the histograms hold by that descriptor id.
						var bseMeasuredProperty = mineralHistogram.MeasuredProperties[mineralHistogram.CountRatePropertyDescriptorId];

						// Rendering continues in the background and is joined after grain
						// segmentation; a null phase list is passed as an empty range array.
						_pyramidRenderingTask = _pyramidRenderer.Render(destinationResultsContext, resultsFactory,
							allMineralsDetectedDuringClassification?.Select(o => o.CompositionalRange).ToArray() ?? new CompositionalRange[0], processedFolder, measurementSizePixels,
							bseMeasuredProperty, progressDisplay.CancellationToken);

						if (progressDisplay.CancellationToken.IsCancellationRequested)
						{
							return false;
						}

						// Task.WaitAll wraps the failures of any faulted histogram or element
						// image task in an AggregateException.
						if (imageGenerationTasks.Any())
						{
							//This might throw an exception if something went wrong, if we explicitly want this to happen, this is fine.
							Task.WaitAll(imageGenerationTasks.ToArray());
						}
					}
					finally
					{
						//Always try and unlock the images even if there was a fatal exception.
						_resultImagesBuilder?.UnlockImagesAfterUpdatesComplete();
					}

					// The spatial lookup is rebuilt first, then indexed; the bounds table is
					// created before it is populated, so the statement order must stay as it is.
					RebuildLookupIndex(destinationResultsContext);

					// Image results are saved before secondary lists are built and before the
					// commit.
					_resultImagesBuilder.SaveAndClose(cancel);

					_secondaryListEngine.CreateAllSecondaryLists(destinationResultsContext, transaction, recipeId, _mineralDatabase,
						null, false);

					// Classification results, images, lookup tables and secondary lists become
					// visible together here.
					transaction.Commit();
				}

				// Changes tracked by the context outside the committed transaction are saved after
				// it closes.
				destinationResultsContext.SaveChanges();
			}

			// Grain segmentation reads porosity results, so the porosity task is joined first; a
			// faulted task rethrows here.
			_porosityGenerationTask?.Wait();

			var grainBuilderFactory = ServiceLocator.Current.GetInstance<IGrainBuilderFactory>();
			var grainSegmentationRunner = ServiceLocator.Current.GetInstance<IGrainSegmentationRunner>();

			// Grain segmentation uses the same particle array and stitch information as
			// particulation, and blocks until it finishes.
			grainSegmentationRunner.RunWithParticles(particles, _mineralDatabase, _measurementDataSource,
					grainBuilderFactory.Create(_measurementDataSource.Guid(), stitchInfo, backgroundBseThreshold, micronsPerPixel), progressDisplay)
				.Wait();

			// Saves the image builder's output again after grain segmentation has run.
			_resultImagesBuilder.SaveAndClose(cancel);

			// Histograms are saved only after pyramid rendering finishes.
			_pyramidRenderingTask?.Wait();

			//Save all the histograms
			using (var context = resultsFactory.Connect(DbConnectMode.ReadWrite))
			{
				// Histograms, thumbnail and saved changes share one context and one SaveChanges
				// call.
				SaveAllHistograms(mineralHistogram, isBseHistogramGenerated, context, tilesetId);

				WriteMeasurementThumbnail(context, _measurementDataSource.Guid(), _measurementDataSource.DataFolder);

				context.SaveChanges();
			}

			// Reads bulk mineralogy from the saved results, so it runs after the histograms are
			// saved.
			SaveElementalDeportmentResults(resultsFactory, recipeId, sumSpectrumFileExtension);

			// Requested actions are cleared only after every step that reads them has succeeded;
			// an exception or early return leaves them in place for the next run.
			ClearRequestedReclassificationActions(resultsFactory, tilesetId);

			var finishTime = DateTime.Now;
			var elapsedClassificationTime = finishTime.Subtract(startTime);

			// E.g. a run of 2 minutes 30 seconds is stored as 150.
			SaveClassificationDuration(resultsFactory, elapsedClassificationTime);
			var logFileName = Path.Combine(processedResultsFactory.DataFolder, "ClassificationComplete.txt");

			try
			{
				// Timing figures come from static totals on the edge particle filter and are
				// written next to the processed results.
				File.WriteAllText(logFileName, $"Filter overhead time: {MeasuredPointsInEdgeParticleFilter.GetTotalExtraProcessingTime().TotalSeconds}s\n"
												+ $"Element image generation: {MeasuredPointsInEdgeParticleFilter.ElementPyramidTime.TotalSeconds}s");
			}
			catch (Exception)
			{
				// A failed log write makes Analyse report failure even though every result is
				// already saved.
				return false;
			}

			return true;
		}

		/// <summary>
		/// Overwrites the tileset's EDS detector resolution only when a pass produced a new Mn FWHM
		/// that differs enough from the stored one; a missing tileset or value changes nothing.
		/// </summary>
		private void SaveUpdatedMnResolution(IXRayDbContext context, Guid tilesetId, VoltageKv mnFwhm)
		{
			if (mnFwhm == null)
				return;

			var tileset = context.TileSets.FirstOrDefault(ts => ts.Id == tilesetId);
			if (tileset == null)
				return;

			// A missing stored value counts as 0. E.g. stored 0.130 and recomputed 0.125 give
			// 0.005, below the default 0.01, so nothing changes; recomputed 0.140 gives 0.010 and
			// overwrites.
			var absDeltaResolution =
				((StronglyTypedDouble<VoltageKv>)StronglyTypedDouble<VoltageKv>.Create(tileset.MnFWHMKeV.GetValueOrDefault()) -
					mnFwhm).Abs();

			if (absDeltaResolution >= MnFwhmThresholdForUpdate)
				tileset.OverwriteEdsDetectorResolution(mnFwhm.Value);
		}

		/// <summary>
		/// Returns the particles to classify, either read back from the results database or
		/// produced by a fresh particulation run. A resplit adds the particle-splitting action to
		/// the dictionary, plus the two porosity actions when porosity is enabled. Edge particles
		/// are removed before saving, so particles read back on a later run are already filtered.
		/// </summary>
		private Particle[] LoadParticlesAndSplitIfRequired(IProgressDisplay progressDisplay,
			IXRayDbContextFactory resultsDbFactory, double backgroundBseThreshold, StitchInformation stitchingInfo, bool skipEdgeParticles,
			ref bool shouldResplitParticles, Dictionary<ReclassifyActions.ReclassifyAction, string> reclassificationActions, PorositySettings porosityThreshold, ref bool particlesFiltered)
		{
			Particle[] particles = null;
			if (!shouldResplitParticles)
			{
				// Uses its own newly migrated factory rather than the caller's; the particles are
				// detached so they can outlive the context.
				var particleReader = new Rendario.Applications.WelterenMineral.Database.ParticleReading.ParticleReader(CreateDestinationContextFactory());
				particles = particleReader.ReadAllParticlesAndDetachFromContext();

				//If we can't find any particles, we must run the split in order to perform this analysis properly.
				if (!particles.Any())
				{
					// Falls through to the split branch below in the same call when the stored
					// particle set is empty.
					shouldResplitParticles = true;
				}
			}

			if (shouldResplitParticles)
			{
				if (!reclassificationActions.ContainsKey(ReclassifyActions.ReclassifyAction.ParticleSplittingConfiguration))
				{
					reclassificationActions.Add(ReclassifyActions.ReclassifyAction.ParticleSplittingConfiguration, null);
				}

				var particulationRunner = ServiceLocator.Current.GetInstance<IParticulationRunner>();

				// Particulation runs with porosity disabled; porosity fragments are produced
				// separately by the background porosity task.
				var particulationTask = particulationRunner.Run(_measurementDataSource, _measurementDataSource.Guid(),
					backgroundBseThreshold, PorositySettings.Disabled, progressDisplay);

				particulationTask.Wait();

				particles = particulationTask.Result;

				// New particles invalidate earlier porosity output, so both porosity actions are
				// requested whenever porosity is enabled.
				if (porosityThreshold.Enabled)
				{
					reclassificationActions[ReclassifyActions.ReclassifyAction.GeneratePorosityPyramid] = null;
					reclassificationActions[ReclassifyActions.ReclassifyAction.PorosityAndRoiPreviewFragments] = null;
				}

				var edgeParticlesNotToInclude = new HashSet<Guid>();

				// Filtering sets particlesFiltered even if no particle turns out to be on an edge.
				if (skipEdgeParticles)
				{
					particlesFiltered = true;
					var edgeParticleCalculator = new EdgeParticleCalculator(stitchingInfo);

					foreach (var particle in particles)
					{
						if (edgeParticleCalculator.IsEdgeParticle(particle))
						{
							edgeParticlesNotToInclude.Add(particle.Id);
						}
					}

					// Removes every particle whose id was marked as touching the acquisition edge;
					// e.g. 500 particles with 12 edge hits leave 488.
					particles = particles.Where(p => !edgeParticlesNotToInclude.Contains(p.Id))
						.ToArray();
				}

				// Only the filtered particles are saved, and the skip setting is stored alongside
				// them so the next run can compare it with the caller's choice.
				particulationRunner.SaveParticlesToDatabase(_measurementDataSource.DataFolder,
					_measurementDataSource.Guid(), particles, progressDisplay);

				using (var dbContext = resultsDbFactory.Connect(DbConnectMode.ReadWrite))
				{
					var tileset = dbContext.TileSets.First();
					tileset.SkipEdgeParticles = skipEdgeParticles;
					dbContext.SaveChanges();
				}
			}

			return particles;
		}

		/// <summary>
		/// Returns null when the builder does not start a BSE histogram. Otherwise the continuation
		/// stores the result under the BSE descriptor id, where SaveAllHistograms finds it. If the
		/// histogram task faults, reading Result rethrows and faults this continuation, which
		/// Task.WaitAll in Analyse then surfaces.
		/// </summary>
		private Task GenerateBseHistogramAsync(MineralHistograms histograms)
		{
			return _resultImagesBuilder.StartGeneratingBseHistogram()
				?.ContinueWith(task =>
				{
					if (!task.IsCompleted)
						throw new InvalidOperationException();

					histograms.MeasuredProperties[histograms.BsePropertyDescriptorId] = task.Result;
				});
		}

		/// <summary>
		/// Removes every stored reclassify action row, not only this tileset's.
		/// </summary>
		private static void ClearRequestedReclassificationActions(IXRayDbContextFactory resultsDbFactory, Guid tilesetId)
		{
			using (var dbContext = resultsDbFactory.Connect(DbConnectMode.ReadWrite))
			{
				var requestedReclassificationActions = dbContext.RequestedReclassifyActions;
				dbContext.RequestedReclassifyActions.RemoveRange(requestedReclassificationActions);
				dbContext.SaveChanges();
			}
		}

		private void RemovePorosityPyramidIfRequired(Dictionary<ReclassifyActions.ReclassifyAction, string> reclassificationActions,
			IXRayDbContextFactory resultsDbFactory)
		{
			// Dictionary.Remove returns whether the action was present, so a single call both
			// tests for and consumes the request.
			var porosityPyramidRequired = reclassificationActions.Remove(ReclassifyActions.ReclassifyAction.ClearPreviousPorosityPyramid);

			if (!porosityPyramidRequired) return;

			var porosityPyramidFactory = new PorosityPyramidFactory(_fileSystem,
				_measurementDataSource.PyramidFolder(), Size.Empty);

			porosityPyramidFactory.DeletePorosityPyramid();

			using (var context = resultsDbFactory.Connect(DbConnectMode.ReadWrite))
			{
				// The stored porosity fragments are deleted along with the pyramid files, so
				// neither outlives the other.
				context.ExecuteSql(RawSql.DeleteParticleFragmentPorosity);
			}
		}

		/// <summary>
		/// Returns a completed task when neither porosity action is requested. Otherwise it finds
		/// porosity fragments in the particles, rebuilds the porosity pyramid from them, limited to
		/// the given regions, and saves the fragments. All of this runs on a long-running task that
		/// the caller joins later.
		/// </summary>
		private Task BuildPorosityFragmentsAndPyramidsIfRequired(
						Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements.IMeasurementDataSource measurementDataSource,
						Dictionary<ReclassifyActions.ReclassifyAction, string> reclassificationActions,
						Particle[] particles, PorositySettings porosityThreshold,
						Size imageSizePixels,
						IProgressDisplay progressDisplay,
						ICollection<Rectangle> roiRegionsToReclassify = null)
		{
			//No Porosity processing required if not requested
			if (!reclassificationActions.ContainsKey(ReclassifyActions.ReclassifyAction.PorosityAndRoiPreviewFragments) &&
				!reclassificationActions.ContainsKey(ReclassifyActions.ReclassifyAction.GeneratePorosityPyramid))
			{
				return Task.CompletedTask;
			}

			// If the cancellation token is already signalled when the task is scheduled, the task
			// is cancelled without running the body.
			return Task.Factory.StartNew(() =>
				{
					var imageCache = ServiceLocator.Current.GetInstance<PyramidImageCache>();

					ServiceLocator.Current.GetInstance<IPorosityImageGenerator>();

					// Uses the porosity threshold read from the current recipe, not the disabled
					// setting used during particulation.
					var fragments = _porosityService.FindPorosityInParticles(measurementDataSource, particles, porosityThreshold);

					var porosityPyramidFactory = new PorosityPyramidFactory(_fileSystem, measurementDataSource.PyramidFolder(),
						imageSizePixels);

					// Any existing pyramid is deleted before a new one is generated into it.
					porosityPyramidFactory.DeletePorosityPyramid();

					using (var pyramid = porosityPyramidFactory.GetPyramid(imageCache))
					{
						var imageGenerator = new PorosityImageGenerator();

						imageGenerator.GeneratePorosityImage(fragments, progressDisplay, pyramid, roiRegionsToReclassify);
					}

					// Saved to the database after the images are generated, so a failure in
					// generation stores no fragments.
					_porosityService.SaveToDb(_measurementDataSource.DataFolder, fragments);

					// The shared image cache is cleared once the pyramid is disposed.
					imageCache.Clear();
				}, progressDisplay.CancellationToken,
				TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		private void RebuildLookupIndex(IXRayDbContext destinationResultContext)
		{
			destinationResultContext.ExecuteSql(RawSql.RebuildPixelClassificationSpatialLookup);
			destinationResultContext.ExecuteSql(RawSql.CreatePixelClassificationSpatialLookupIndex);
			destinationResultContext.ExecuteSql(RawSql.CreatePixelClassificationBoundsTable);
			destinationResultContext.ExecuteSql(RawSql.PopulatePixelClassificationBounds);
		}

		/// <summary>
		/// Each call opens the measurement's results database with 7 retries at one-second
		/// intervals and migrates it to the latest schema before returning, so every factory this
		/// class uses sees the current schema.
		/// </summary>
		private IXRayDbContextFactory CreateDestinationContextFactory()
		{
			var retrySettings = new RetryStrategySettings()
			{
				RetryCount = 7,
				RetryInterval = new TimeSpan(0, 0, 0, 1)
			};

			var resultsDbFactory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(
				_measurementDataSource.DataFolder, retrySettings);

			resultsDbFactory.MigrateToLatest();

			return resultsDbFactory;
		}

		/// <summary>
		/// Returns false when the copier reports failure or cancellation is signalled right after
		/// the copy.
		/// </summary>
		private bool CopyRecipeFromMreToDestination(IXRayDbContextFactory resultsDbFactory, RecipeId recipeId, IProgressDisplay progressDisplay, ManualResetEvent cancel)
		{
			progressDisplay.SetProgressState(ProgressStates.CopyingRecipeFromMreDatabaseState);

			if (!_recipeCopier.CopyFromMineralReferenceDatabase(recipeId, resultsDbFactory))
			{
				return false;
			}

			if (cancel.WaitOne(0))
				return false;

			return true;
		}

		/// <summary>
		/// Clears calculated results for this tileset only; the cancellation check comes after the
		/// clear, so a cancelled run still leaves the old results removed.
		/// </summary>
		private bool ClearMineralogyDataFromDestination(IXRayDbContextFactory resultsDbFactory, IProgressDisplay progressDisplay, ManualResetEvent cancel)
		{
			using (var dbContext = resultsDbFactory.Connect(DbConnectMode.ReadWrite))
			{
				progressDisplay.SetProgressState(ProgressStates.DeletingOldDataProgressState);
				ClearExistingResultsFromDb(dbContext, progressDisplay);

				if (cancel.WaitOne(0))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Writes the elapsed seconds onto this tileset in a separate context, after all other
		/// results have been saved.
		/// </summary>
		private void SaveClassificationDuration(IXRayDbContextFactory resultsFactory, TimeSpan elapsedClassificationTime)
		{
			using (var context = resultsFactory.Connect(DbConnectMode.ReadWrite))
			{
				// The connection is opened explicitly only when it is still closed.
				if (context.DbConnection.State == ConnectionState.Closed)
					context.DbConnection.Open();

				var tileSetId = _measurementDataSource.Guid();
				var tileSet = context.TileSets.Find(tileSetId);
				tileSet.ElapsedClassificationTime = elapsedClassificationTime.TotalSeconds;

				context.SaveChanges();
			}
		}

		private void ClearExistingResultsFromDb(IXRayDbContext context, IProgressDisplay progressDisplay)
		{
			context.ClearCalculatedResults(_measurementDataSource.Guid(), progressDisplay);
		}

		private void ClearCalibrationFromDb(IXRayDbContextFactory dbFactory, IProgressDisplay progressDisplay)
		{
			using (var context = dbFactory.Connect(DbConnectMode.ReadWrite))
			{
				context.ClearEdsCalibration(progressDisplay);
			}
		}

		/// <summary>
		/// Creating or updating the metadata first ensures the tileset row exists before its recipe
		/// id is set; the change is saved with the enclosing transaction.
		/// </summary>
		private void SaveRecipeIdToTileSet(IXRayDbContext dstContext, RecipeId classifiedRecipeId, Guid tilesetGuid,
			IMeasurementData measurementData)
		{
			measurementData.CreateOrUpdateTileSetMetadata(dstContext, tilesetGuid);

			var tileset = dstContext.TileSets
				.FirstOrDefault(storedTileSets => storedTileSets.Id == tilesetGuid);

			tileset.ClassifiedRecipeId = classifiedRecipeId;
		}

		/// <summary>
		/// Builds the ordered list of classification passes, runs each through AnalyseAndProcess,
		/// then initialises sum-spectrum quantification and writes mineral summary assay data. It
		/// returns false when a pass is stopped or cancellation is signalled. Passes that implement
		/// IDisposable are disposed on every exit path.
		/// </summary>
		bool TryAnalyseAllSpectra(Guid classificationId, IProgressDisplay progressDisplay,
			string processedFolder, Size imageSizePixels, MicronsPerPixel bsePixelResolution, ManualResetEvent cancel,
			IXRayDbContext destinationResultContext, RecipeId recipeId, ICompositionHistograms mineralHistogram,
			long minimumSpectrumCountForQuantification,
			StitchInformation stitchInformation,
			out List<SolidSolutionCompositionalRangeId> allPhasesDetected,
			ICollection<Rectangle> roiRegionsToReclassify, AsyncRecipeLoader nanominAnalyserLoaderer, out VoltageKv recomputedMnFwhm)
		{
			// Out parameters are set to null first, so an early false return leaves no detected
			// phases and no recomputed Mn FWHM.
			allPhasesDetected = null;
			recomputedMnFwhm = null;

			using (var xrayReader = _measurementData.GetXRayReaderFactory(destinationResultContext))
			{
				var measurementDataSource = _measurementDataSource.Guid();

				var tilesetMetadata =
					destinationResultContext.TileSets.Find(measurementDataSource);

				// A missing dwell time is treated as 1 ms.
				var msecsPerDwell = tilesetMetadata.EdsDwellTimeMilliseconds ?? 1;

				var semConfiguration = tilesetMetadata.SemConfiguration;

				//Dispose of all maps after this for pass issues
				var classificationPasses = new List<IClassificationPass>();

				try
				{
					// Found in the recipe list copied into the results database earlier in
					// Analyse.
					var recipe = destinationResultContext.RecipesList.Find(recipeId.AsGuid);

					// The clamp is reset to the database defaults for every run before any recipe
					// threshold is applied.
					_mineralEndMemberClamp.SetEnabledSolidSolutionsFromDefaults(_mineralDatabase);
					if (recipe.MinimumMineralConcentration != null)
					{
						// The recipe minimum is a percentage; e.g. 5 gives a shared end-member
						// threshold of 1 - 0.05 = 0.95.
						_mineralEndMemberClamp.SharedEndMemberConcentrationThreshold = 1 - recipe.MinimumMineralConcentration.Value / 100d;
					}

					// The global mineral reduction pass, when enabled, is added first so it runs
					// before the main pass.
					if (_globalMineralListReductionSettings.Enabled)
					{
						var pass = new BruceLeeClassificationPass(
								tilesetId: measurementDataSource,
								mineralDatabase: _mineralDatabase,
								mineralEndMemberClamp: _mineralEndMemberClamp,
								globalMineralReductionSettings: _globalMineralListReductionSettings,
								welterenMinSettings: WelterenMineralAnalyser.Settings,
								semConfiguration: semConfiguration,
								peakFitter: _peakFitter,
								curveFitFactory: _curveFitFactory,
								spectrumResampler: _peakAlignmentResampler);

						classificationPasses.Add(pass);
					}

					// Shared by both kinds of main pass; holds the image builder, dwell time,
					// pixel size and low-count settings read from the recipe.
					var mainPassInput = new MainClassificationPassParams(
							imageUpdater: _resultImagesBuilder,
							classificationId: classificationId,
							measurementDataSource: _measurementDataSource,
							mineralDatabase: _mineralDatabase,
							settings: WelterenMineralAnalyser.Settings,
							xrayReader: _measurementData.GetXRayReaderFactory(destinationResultContext),
							globalMineralReductionSettings: _globalMineralListReductionSettings,
							edsDwellTime: msecsPerDwell,
							micronsPerPixel: bsePixelResolution,
							removeLowCountXrays: _removeLowCountXrays,
							lowCountPhotonThreshold: _lowCountPhotonThreshold);

					//Ensure open
					_bsePyramidFunc.Invoke();

					// The spatial reduction setting decides both whether a setup pass is added and
					// which main pass type is built.
					MainClassificationPass mainPass;

					if (_spatialReductionSettings.Enabled)
					{
						var spatialReductionInputs = new SpatialReductionClassificationPassInput(
							mineralDatabase: _mineralDatabase,
							size: imageSizePixels,
							micronsPerPixel: bsePixelResolution,
							rangeInMicrons: _spatialReductionSettings.RangeInMicrons);

						classificationPasses.Add(new SpatialReductionSetupClassificationPass(
												 mineralDatabase: _mineralDatabase,
												 mineralEndMemberClamp: _mineralEndMemberClamp,
												 spatialReductionSettings: _spatialReductionSettings,
												 welterenMinSettings: WelterenMineralAnalyser.Settings,
							spatialReductionInput: spatialReductionInputs));

						// NoahClassificationPass receives the same spatial reduction inputs as the
						// setup pass added just before it.
						mainPass = new NoahClassificationPass(mainPassInput,
							spatialReductionInputs,
							mineralDatabase: _mineralDatabase,
							mineralEndMemberClamp: _mineralEndMemberClamp,
							mineralHistograms: mineralHistogram,
							semConfiguration: semConfiguration,
							peakFitter: _peakFitter,
							curveFitFactory: _curveFitFactory,
							spectrumResampler: _peakAlignmentResampler);
					}
					else
					{
						mainPass = new MainClassificationPass(
												 mainPassInput, mineralDatabase: _mineralDatabase, mineralEndMemberClamp: _mineralEndMemberClamp,
							mineralHistograms: mineralHistogram,
							semConfiguration: semConfiguration,
							peakFitter: _peakFitter, curveFitFactory: _curveFitFactory,
							spectrumResampler: _peakAlignmentResampler);
					}

					// The main pass is always the last entry, so its phases and sum spectra are
					// complete by the time they are read after the loop.
					classificationPasses.Add(mainPass);

					// Progress is measured against the reader's total X-ray count and reset after
					// each pass.
					var progressBar = new AnalysisProgress(xrayReader.XrayCount, progressDisplay);
					var threadCount = ClassificationThreadCount;

					// Two separate schedulers with threadCount threads each, so the database
					// reader never competes with classification workers for the same scheduler.
					using (var taskScheduler = new QueuedTaskScheduler(threadCount,
							"Processing thread", false, ThreadPriority.Lowest)) //Normal or above normal may cause lock ups on 24+ logical cores machines
					using (var dbReaderScheduler = new QueuedTaskScheduler(threadCount,
							"Element image generation reader", false, ThreadPriority.AboveNormal)) //Slightly above normal reduces DB disk contention
					{
						foreach (var classificationPass in classificationPasses)
						{
							// A pass can decline to run based on the analyser's state; a skipped
							// pass neither changes settings nor reports completion.
							if (classificationPass.ShouldRun(WelterenMineralAnalyser))
							{
								progressBar.SetProgressState(classificationPass.ProgressState);

								// Each pass runs with its own analyser settings, and these remain
								// in place for the passes that follow.
								WelterenMineralAnalyser.Settings = classificationPass.WelterenMineralSettings;

								var task = AnalyseAndProcess(destinationResultContext,
									xrayReader,
									cancel,
									taskScheduler,
									dbReaderScheduler,
									classificationPass,
									progressBar, stitchInformation, roiRegionsToReclassify);

								// A ParallelLoopResult is not completed when the loop was stopped
								// by cancellation, so a stopped pass ends the whole analysis.
								if (!task.IsCompleted)
									return false;

								if (cancel.WaitOne(0))
									return false;

								// Lets the pass write its results through the context and update
								// the analyser before the next pass starts.
								classificationPass.ClassificationFinished(destinationResultContext, WelterenMineralAnalyser);

								if (classificationPass.HasEdsCalibrationChanged)
								{
									// The enabled solid solutions are captured before the
									// calibration is reapplied and restored afterwards, so
									// reapplying the calibration cannot change which solid
									// solutions later passes use.
									var enabledSolidSolutions = WelterenMineralAnalyser.EnabledSolidSolutions;

									// The new calibration is read back from the results database
									// for this tileset.
									var calibration = EdsCalibrationPersistence.LoadCalibrationFromDatabase(destinationResultContext, measurementDataSource);

									nanominAnalyserLoaderer.ApplyCalibrationToAnalysers(WelterenMineralAnalyser, _elementAnalyser, calibration);

									WelterenMineralAnalyser.EnabledSolidSolutions = enabledSolidSolutions;

									// When several passes change the calibration, the last one's
									// Mn FWHM is the value returned.
									recomputedMnFwhm = classificationPass.MnFwhm;
								}

								progressBar.ResetPixelsProcessed();
							}
						}
					}

					// Writes the main pass spectrum to SpectrumSum.ems in the processed folder,
					// replacing any existing file.
					WriteChuckNorris(mainPass, processedFolder);

					// Must be initialised before WriteMineralSummaryChemicalAssayData, whose
					// quantification service is built on this same sum-spectrum service.
					_sumSpectrumQuantService.InitialiseFromExternalAnalyser(existingContext: destinationResultContext,
						mineralDatabase: _mineralDatabase,
						welterenMineralAnalyser: WelterenMineralAnalyser,
						elementAnalyser: _elementAnalyser,
						tileSetId: measurementDataSource,
						// With a detector calibration the element analyser holds a no-op calibration without a Mn
						// FWHM; the calibration's own is the mineral analyser's.
						mnFWHMKeV: _elementAnalyser.EdsXrayDetectorCalibration.CurrentMnFwhmKv ?? WelterenMineralAnalyser.MnFWHM,
						WelterenMineralAnalyser.EdsXraySkywalkerCalibration);

					// The main pass's detected phases become the out value that Analyse passes to
					// pyramid rendering.
					allPhasesDetected =
						WriteMineralSummaryChemicalAssayData(
							destinationResultContext,
							measurementDataSource,
							mainPass,
							minimumSpectrumCountForQuantification);
				}
				finally
				{
					// Runs even on an early return from inside the loop.
					foreach (var disposable in classificationPasses.OfType<IDisposable>())
					{
						disposable.Dispose();
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Quantifies the main pass's sum spectra for every detected mineral, skipping those below
		/// the minimum spectrum count, and returns the same phase list for pyramid rendering.
		/// </summary>
		private List<SolidSolutionCompositionalRangeId> WriteMineralSummaryChemicalAssayData(IXRayDbContext destinationResultContext,
			Guid tilesetId,
			MainClassificationPass mainPass, long minimumSpectrumCountForQuantification)
		{
			var allDetectedMinerals = mainPass.AllPhasesDetected;

			var measurementQuant = new MeasurementQuantService(
				welterenMineralAnalyser: WelterenMineralAnalyser,
				sumSpectrumQuantService: _sumSpectrumQuantService);

			measurementQuant.WriteMineralSummaryChemicalAssayData(
				destinationResultContext,
				tilesetId,
				allDetectedMinerals,
				mainPass.SumSpectra,
				minimumSpectrumCountForQuantification, _mineralDatabase);

			return allDetectedMinerals;
		}

		/// <summary>
		/// Tries data-results first, then classification-results, returning the tile path without
		/// checking that the file exists; only the last fallback checks existence, and null means
		/// no image was found.
		/// </summary>
		string FindClassifiedTileImage(string baseFolder)
		{
			var classifiedFolder = Path.Combine(baseFolder, "data-results\\Merged Results\\data\\l_0\\c_0");

			if (Directory.Exists(classifiedFolder))
			{
				return Path.Combine(classifiedFolder, "tile_0.tif");
			}

			classifiedFolder = Path.Combine(baseFolder, "classification-results\\Merged Results\\data\\l_0\\c_0");

			if (Directory.Exists(classifiedFolder))
			{
				return Path.Combine(classifiedFolder, "tile_0.tif");
			}

			var imagePath = TryFindingQemscanClassifiedOverviewImage(_measurementDataSource.DataFolder);

			if (imagePath != null)
				return imagePath;

			return null;
		}

		private string TryFindingQemscanClassifiedOverviewImage(string dataFolder)
		{
			// Takes the first enumerated directory whose path contains "-results"; enumeration
			// order comes from the file system.
			var resultsFolder = Directory.EnumerateDirectories(dataFolder)
				.Where(d => d.Contains("-results"))
				.FirstOrDefault();

			if (resultsFolder == null)
				return null;

			var imageFolder = Path.Combine(resultsFolder, "Merged Results\\data\\l_0\\c_0");

			if (!Directory.Exists(imageFolder))
				return null;

			var imagePath = Path.Combine(imageFolder, "tile_0.tif");

			if (!File.Exists(imagePath))
				return null;

			return imagePath;
		}

		/// <summary>
		/// The thumbnail image may be null when no classified tile is found; Single throws unless
		/// exactly one tileset has this id.
		/// </summary>
		private void WriteMeasurementThumbnail(IXRayDbContext destinationContext, Guid measurementId, string dataFolder)
		{
			var filePath = FindClassifiedTileImage(dataFolder);

			var img = filePath != null ? Image.FromFile(filePath) : null;

			var metadata = destinationContext.TileSets
				.Where(t => t.Id == measurementId)
				.Single();

			metadata.SetMetadata(new TilesetMetadata(measurementId, img));
		}

		/// <summary>
		/// Updates the existing BSE histogram row for the tileset or adds one. It also gives the
		/// tileset a porosity threshold when it has none, e.g. a background threshold of 37.8
		/// becomes 37, and 0 when no background threshold is set.
		/// </summary>
		private void SaveBseHistogram(IXRayDbContext dstContext, Histogram bseHistogram,
			PropertyDescriptor bseProperty, TileSet tileset)
		{
			//Update the tileset metadata as well
			var bseHistogramEntry = dstContext.TileSetsResults
				.SingleOrDefault(tsResult => tsResult.TileSetId == tileset.Id
										 && tsResult.Property.Name == "BSE");

			if (tileset.PorosityThreshold == null)
				tileset.PorosityThreshold = (int)Math.Floor(tileset.BackgroundBseThreshold ?? 0);

			// SingleOrDefault throws if more than one BSE row exists; a new row is added only when
			// none was found.
			if (bseHistogramEntry == null)
			{
				bseHistogramEntry = new TileSetResults(tileset);
				dstContext.TileSetsResults.Add(bseHistogramEntry);
			}

			bseHistogramEntry.Histogram = bseHistogram;
			bseHistogramEntry.Property = bseProperty;
			bseHistogramEntry.AtomicNumber = null;
			bseHistogramEntry.Mineral = null;
		}

		/// <summary>
		/// Saves element, mineral and textural histograms in that order onto the tileset; deferred
		/// updates are flushed first so every dictionary is complete.
		/// </summary>
		private void SaveAllHistograms(ICompositionHistograms compositionalHistograms, bool isGeneratingBseHistogram,
						IXRayDbContext context, Guid tilesetId)
		{
			var tileset = context.TileSets.First(ts => ts.Id == tilesetId);

			//Flush out all deferred histogram updates
			compositionalHistograms.FlushDeferredHistogramUpdates();

			//Save element properties with their atomic numbers
			SaveElementalHistograms(context, compositionalHistograms.Elements, tileset);

			//Save Mineral properties
			SaveMineralHistograms(context, compositionalHistograms.Minerals, tileset);

			//Save textural properties
			SaveTexturalHistograms(context, compositionalHistograms.Textures.Concat(compositionalHistograms.MeasuredProperties),
				isGeneratingBseHistogram, tileset, compositionalHistograms.BsePropertyDescriptorId);
		}

		/// <summary>
		/// Adds one result row per element histogram, keyed by atomic number; no existing rows are
		/// updated.
		/// </summary>
		private void SaveElementalHistograms(IXRayDbContext context,
			IDictionary<int, Histogram> elementHistograms,
			TileSet tileset)
		{
			foreach (var elementHistogram in elementHistograms)
			{
				var atomicNumber = elementHistogram.Key;

				var tilesetResults = new TileSetResults(tileset)
				{
					AtomicNumber = atomicNumber,
					Histogram = elementHistogram.Value
				};

				context.TileSetsResults.Add(tilesetResults);
			}
		}

		/// <summary>
		/// Measured properties are saved with the textures. The BSE descriptor updates its single
		/// row, or is skipped when no BSE histogram was generated, and every other descriptor adds
		/// a new row.
		/// </summary>
		private void SaveTexturalHistograms(IXRayDbContext context, IEnumerable<KeyValuePair<PropertyDescriptorId, Histogram>> texturalHistograms,
			bool isGeneratingBseHistogram, TileSet tileset, PropertyDescriptorId bsePropertyDescriptorId)
		{
			foreach (var texturalHistogram in texturalHistograms)
			{
				var propertyDescriptorId = texturalHistogram.Key;

				var propertyDescriptor = context.PropertyDescriptorsList.Find(propertyDescriptorId.AsGuid);

				var histogram = texturalHistogram.Value;

				if (propertyDescriptorId == bsePropertyDescriptorId)
				{
					if (isGeneratingBseHistogram)
					{
						SaveBseHistogram(context, histogram, propertyDescriptor, tileset);
					}
				}
				else
				{
					var tilesetResults = new TileSetResults(tileset)
					{
						Property = propertyDescriptor,
						Histogram = histogram
					};

					context.TileSetsResults.Add(tilesetResults);
				}

			}
		}

		/// <summary>
		/// Adds one row per mineral histogram, with the mineral found by id in the results
		/// database's mineral list.
		/// </summary>
		private static void SaveMineralHistograms(IXRayDbContext context, IDictionary<MineralId, Histogram> mineralHistograms,
			TileSet tileset)
		{
			foreach (var mineralHistogram in mineralHistograms)
			{
				var mineral = context.MineralsList.Find(mineralHistogram.Key.AsGuid);

				var tilesetResults = new TileSetResults(tileset)
				{
					Mineral = mineral,
					Histogram = mineralHistogram.Value
				};

				context.TileSetsResults.Add(tilesetResults);
			}
		}

		private void WriteChuckNorris(MainClassificationPass mainPass, string folder)
		{
			using (var sw = new StreamWriter(
				new FileStream(Path.Combine(folder, "SpectrumSum.ems"), FileMode.Create)))
			{
				sw.Write(mainPass.ChuckNorrisSpectrum.GetSpectrumAsEmsFormat());
			}
		}

		/// <summary>
		/// Streams batches of pixel positions from a reader task on the reader scheduler into a
		/// bounded queue, while Parallel.ForEach on the classification scheduler classifies every
		/// non-null position in each batch. Cancellation stops the loop after the current batch,
		/// which leaves the returned result not completed.
		/// </summary>
		private ParallelLoopResult AnalyseAndProcess(IXRayDbContext dbContext, IXRayReader xrayReader,
			ManualResetEvent cancel, QueuedTaskScheduler taskScheduler,
			QueuedTaskScheduler dbReaderScheduler,
			IClassificationPass classificationPass,
			AnalysisProgress progressBar,
			StitchInformation stitchInformation,
			ICollection<Rectangle> roiRegionsToReclassify = null)
		{
			var xraysPerBatchHint = classificationPass.XraysPerBatchHint;

			// Positions are grouped into arrays of the pass's batch-size hint, e.g. 10000
			// positions with a hint of 4096 give batches of 4096, 4096 and 1808.
			var pixelPositions = _measurementData.GetPixelPositions(dbContext, stitchInformation, roiRegionsToReclassify)
				.Batch(xraysPerBatchHint, batch => batch.ToArray());

			var mapsMeasurementData = _measurementData as MapsMeasurementData;

			// Passes that use element quantification get a different position source from maps
			// data; the batching is the same.
			if (mapsMeasurementData != null && classificationPass.UsesElementQuantification)
			{
				pixelPositions = mapsMeasurementData.GetPixelPositionsForElementQuantification(dbContext, stitchInformation, roiRegionsToReclassify).Batch(xraysPerBatchHint, batch => batch.ToArray());
			}

			const int oneMB = 1048576;

			// Caps queued batches so about 1048576 positions at most are buffered; e.g. a hint of
			// 4096 allows 256 batches. The hint must be between 1 and 1048576 to give a positive
			// capacity.
			var maximumBatchesInMemory = oneMB / xraysPerBatchHint;

			using (var cache = new BlockingCollection<IMeasuredPointBounds[]>(maximumBatchesInMemory))
			using (var readerCancel = CancellationTokenSource.CreateLinkedTokenSource(progressBar.CancellationToken))
			{
				var partitioner = cache.GetConsumingPartitioner();

				// The producer fills the queue from the position batches, blocking when it is
				// full; the linked token lets the catch block below stop it.
				Task.Factory.StartNew(() => { cache.AddFromEnumerable(pixelPositions, true, readerCancel.Token); }, progressBar.CancellationToken, TaskCreationOptions.LongRunning, dbReaderScheduler);

				ParallelLoopResult? parallelLoopResult = null;

				var classificationThreadCount = ClassificationThreadCount;

				try
				{
					// Each worker thread gets a ThreadPriorityIdle at the start and disposes it
					// when the worker ends.
					parallelLoopResult = Parallel.ForEach(partitioner,
						new ParallelOptions
						{
							TaskScheduler = taskScheduler,
							MaxDegreeOfParallelism = classificationThreadCount
						}, () => new ThreadPriorityIdle(ThreadPriority.Lowest),
						(pixelArray, loopState, tp) =>
					{
						for (int i = 0; i < pixelArray.Length; i++)
						{
							var position = pixelArray[i].PositionAndSpectrum;

							// Positions without spectrum data are skipped but still counted in
							// progress for the batch.
							if (position != null)
							{
								classificationPass.ClassifyPixel(WelterenMineralAnalyser, position, xrayReader);
							}
						}

						progressBar.AddPixelsProcessed(pixelArray.Length);

						// Checked once per batch, so cancellation takes effect only after the
						// current batch is finished.
						if (cancel.WaitOne(0))
						{
							progressBar.RequestCancel();
							loopState.Stop();
						}

						return tp;
					},
						tp => tp.Dispose());
				}
				catch
				{
					// A failed worker leaves the reader blocked on a full queue; cancelling it lets the
					// reader scheduler be disposed and the error surface.
					readerCancel.Cancel();
					throw;
				}

				// Has a value whenever ForEach returned normally, because failures leave through
				// the rethrow above.
				return parallelLoopResult.Value;
			}
		}

		/// <summary>
		/// applyUnknownFilter is passed straight to the analyser, which picks the best match under
		/// the constraint.
		/// </summary>
		public IMineralCombinationMatch AnalyseSpectrumAsMineral(SolidSolutionCompositionalRangeId mineral,
			ISpectrumForClassification<long> spectrum, bool applyUnknownFilter)
		{
			// Every enabled solid solution except the given mineral's own is disallowed, so the best
			// match is constrained to the given mineral's solid solution.
			var disallowedSolidSolutions =
				WelterenMineralAnalyser.EnabledSolidSolutions.Where(ss => ss != mineral.SolidSolutionName);

			return WelterenMineralAnalyser.AnalyseSpectrumWithMineralConstraint(spectrum, disallowedSolidSolutions, applyUnknownFilter);
		}

		/// <summary>
		/// Reloads the recipe copied into the results database, with its computed variations, and
		/// updates the shared mineral database from it; this runs in a read-only context.
		/// </summary>
		void RepopulateMineralDatabase(IXRayDbContextFactory resultsFactory, RecipeId recipeId)
		{
			using (var dbContext = resultsFactory.Connect(DbConnectMode.ReadOnly))
			{
				if (dbContext.DbConnection.State == ConnectionState.Closed)
					dbContext.DbConnection.Open();

				_mineralReferenceDataLoaderFactory
					.CreateFromResultsDatabase()
					.LoadRecipeAndComputeVariations(dbContext, recipeId, _measurementData.MeasurementSemConfiguration)
					.UpdateMineralDatabase(_mineralDatabase);
			}
		}

		private void SaveElementalDeportmentResults(IXRayDbContextFactory resultsFactory, RecipeId recipeId, String sumSpectrumFileExtension)
		{
			// The mineral database is refreshed from the saved recipe before bulk mineralogy is
			// loaded through it.
			RepopulateMineralDatabase(resultsFactory, recipeId);

			var bulkMineralogy = new BulkMIneralogyFactory(resultsFactory, _mineralDatabase, _measurementDataSource.TileSetId, sumSpectrumFileExtension: sumSpectrumFileExtension);
			var mineralWeightResult = new BulkMineralWeight(bulkMineralogy.LoadBulkModalMineralogyFromDatabase(), _mineralDatabase);

			var deportment = _deportmentFactory.CalculateFullDeportment(
							bulkMineralWeight: mineralWeightResult);

			// Flattens the results into one row per element and compositional range; the query
			// runs when AddRange enumerates it.
			var deports = deportment
			.SelectMany(d => d.Deportment.Select(dv =>
				new CompositionalRangeDeportment
				(
					_measurementDataSource.Guid(),
					d.Element.AtomicNumber,
					dv.Key.Id.CompositionalRange,
					dv.Value
				)
			));

			using (var context = resultsFactory.Connect(DbConnectMode.ReadWrite))
			{
				context.CompositionalRangeDeportment.AddRange(deports);

				context.SaveChanges();
			}
		}


		/// <summary>
		/// Returns the effective porosity setting for the given recipe on this tileset, read in its
		/// own read-only context.
		/// </summary>
		private static PorositySettings GetCurrentPorosityThresholdFromDB(RecipeId recipeId, Guid tilesetGuid, IXRayDbContextFactory resultsDbFactory)
		{
			PorositySettings porosityThreshold;
			using (var context = resultsDbFactory.Connect(DbConnectMode.ReadOnly))
			{
				var tileset = context.TileSets
					.First(storedTileSets => storedTileSets.Id == tilesetGuid);

				porosityThreshold = context.GetEffectivePorosityThreshold(recipeId, tileset);
			}

			return porosityThreshold;
		}

		/// <summary>
		/// Returns the regions stored from the previous classification; First throws if the tileset
		/// row is absent.
		/// </summary>
		private List<RegionOfInterest> GetPreviousRegionsOfInterestsFromDB(IXRayDbContextFactory resultsDbFactory,
			Guid tilesetGuid)
		{
			var regionOfInterests = new List<RegionOfInterest>();
			using (var context = resultsDbFactory.Connect(DbConnectMode.ReadOnly))
			{
				regionOfInterests = context.TileSets
					.First(storedTileSets => storedTileSets.Id == tilesetGuid)
					.ClassifiedRegionsOfInterest;
			}

			return regionOfInterests;
		}

		/// <summary>
		/// Replaces the stored classified regions; an empty collection removes all of them, meaning
		/// the whole measurement is classified.
		/// </summary>
		private void SaveRoiToTileSet(IXRayDbContext dstContext, Guid tilesetGuid, ICollection<Rectangle> regions)
		{
			var tileset = dstContext.TileSets
				.FirstOrDefault(storedTileSets => storedTileSets.Id == tilesetGuid);

			// Previously classified regions are removed through the context before the new ones
			// are added, so the old and new sets never mix.
			foreach (var roi in tileset.ClassifiedRegionsOfInterest)
			{
				dstContext.RegionsOfInterest.Remove(roi);
			}

			foreach (var region in regions)
			{
				tileset.RegionsOfInterest.Add(RegionOfInterest.CreateClassifiedRoi(tilesetGuid, region));
			}
		}

		/// <summary>
		/// Updates the reclassify actions in place from porosity state and regions. Porosity now
		/// off requests clearing the old pyramid. Porosity newly on requests new fragments.
		/// Porosity on in both runs requests new fragments only if the regions differ. Turning
		/// porosity off adds no fragment action.
		/// </summary>
		private static void UpdateReclassificationActionsForPorosity(Dictionary<ReclassifyActions.ReclassifyAction, string> reclassificationActions, bool porosityMineralPreviouslyPresent,
			bool porosityMineralNowPresent, List<Rectangle> previousClassifiedRegions, List<Rectangle> currentRegionsToClassify)
		{
			if (!porosityMineralNowPresent)
			{
				reclassificationActions[ReclassifyActions.ReclassifyAction.ClearPreviousPorosityPyramid] = null;
			}

			if (porosityMineralPreviouslyPresent != porosityMineralNowPresent)
			{
				if (porosityMineralNowPresent)
				{
					reclassificationActions[ReclassifyActions.ReclassifyAction.PorosityAndRoiPreviewFragments] = null;
				}
			}
			else
			{
				if (porosityMineralNowPresent)
				{
					// Symmetric difference of the two region lists; e.g. previous {A, B} and
					// current {B} leave {A}, so the regions have changed. Equal lists in any order
					// give no change.
					var haveRoisChanged = previousClassifiedRegions.Except(currentRegionsToClassify).Union(currentRegionsToClassify.Except(previousClassifiedRegions)).Any();

					if (haveRoisChanged)
					{
						reclassificationActions[ReclassifyActions.ReclassifyAction.PorosityAndRoiPreviewFragments] = null;
					}
				}
			}
		}

		/// <summary>
		/// Waits for both background tasks before disposing the image builder they may still use; a
		/// faulted task rethrows here, before anything is disposed.
		/// </summary>
		public void Dispose()
		{
			_porosityGenerationTask?.Wait();

			_pyramidRenderingTask?.Wait();

			_resultImagesBuilder?.Dispose();

			_sumSpectrumQuantService?.Dispose();
		}
	}
}
