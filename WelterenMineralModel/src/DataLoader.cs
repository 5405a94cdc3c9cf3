/*
 * Loads previously classified results for one measurement and runs new classification in the
 * background. Most queries open the measurement database read-only, find the tile set keyed by the
 * measurement's Guid and read from it. TryLoadData checks the state reported by the
 * processed-results factory, reloads the classified recipe's mineral and element data into the
 * shared databases and analysers, then builds MeasurementResults. ProcessDataAsync runs
 * ProcessData on a pool task that the cancel event, CancelProcessingAsync and
 * WaitForBackgroundThreadToTerminate coordinate with, and reloading data first waits for that task
 * so the shared analysers are not changed while it runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Autofac.Features.OwnedInstances;

using CommonServiceLocator;

using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;

using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Welteren.SpectrumProcessing;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Disposable;

using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.RawAccess;
using WelterenMineralModel.Measurements;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.Reporting;
using WelterenMineralModel.Reporting.SecondaryLists;

namespace WelterenMineralModel
{
    public class DataLoader
    {
        /// <summary>
        /// Signalled by CancelProcessingAsync and handed to the analyser as its cancel signal; it
        /// starts unsignalled and is reset before each new run, and by
        /// WaitForBackgroundThreadToTerminate when no task exists.
        /// </summary>
        private readonly ManualResetEvent _cancel = new ManualResetEvent(false);
        private readonly IMeasurementDataSource _measurementDataSource;
        private readonly IProcessedResultsFactory _processedResultsFactory;
        private readonly IMessageDisplayer _ui;
        private readonly IMineralDatabase _mineralDatabase;
        private readonly IElementDatabase _elementDatabase;
        private readonly IWelterenMineralAnalyser _mineralAnalyser;
        private readonly IElementalAnalyser _elementAnalyser;
        private readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;
        private readonly IMineralReferenceDbContextFactory _mreDbContextFactory;
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly IRawPyramidAccessFactory _pyramidAccessFactory;
        private readonly IMeasurementData _measurementData;
        private readonly IDemonstrationSecondaryListFactoryFactory _copperSulfideListFactoryFactory;
        /// <summary>
        /// Placed between the nested exception messages that are joined into a DataLoadException
        /// message.
        /// </summary>
        private static readonly string exceptionSeparator = Environment.NewLine;

        /// <summary>
        /// The most recent task started by ProcessDataAsync; null before the first run and after
        /// WaitForBackgroundThreadToTerminate has waited on it.
        /// </summary>
        private Task _processingTask;
        private readonly IPyramidInfoLoader _pyramidInfoLoader;
        /// <summary>
        /// Filled on the first successful read of StitchInformation under _stitchInformationLock;
        /// it stays null while no tile set can be found, so later reads try the database again.
        /// </summary>
        private IStitchInformation _cachedStitchInformation;
        private readonly object _stitchInformationLock = new object();

        public IMeasurementDataSource MeasurementDataSource
        {
            get { return _measurementDataSource; }
        }

        /// <summary>
        /// Gets the recipe Id that was used to classify the data
        /// </summary>
        /// <returns>null if this id couldn't be found</returns>
        private RecipeId GetClassifiedRecipeId()
        {
            // Load and apply settings ...
            RecipeId classifiedRecipeId = null;
            // Stays null when the database file or the tile set is missing, because the callback
            // then never runs, or when the tile set records no recipe.
            OpenDatabaseAndFindTileSet((db, tileSet) => { classifiedRecipeId = tileSet?.ClassifiedRecipeId; });
            return classifiedRecipeId;
        }

        /// <summary>
        /// Runs the callback only when the measurement database file exists and holds a tile set
        /// found by the measurement's Guid; otherwise it returns silently and callers keep their
        /// defaults. The callback runs while the read-only connection is still open, so it may
        /// query the database further.
        /// </summary>
        private void OpenDatabaseAndFindTileSet(Action<IXRayDbContext, TileSet> actionUponTileSet)
        {
            var factory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(_measurementDataSource.DataFolder);
            if (!factory.DatabaseFileExists)
            {
                return;
            }

            using (var db = factory.Connect(DbConnectMode.ReadOnly))
            {
                var tileSet = db.TileSets.Find(_measurementDataSource.Guid());
                if (tileSet == null)
                {
                    return;
                }

                actionUponTileSet(db, tileSet);
            }
        }

        public DataLoader(IMeasurementDataSource measurementDataSource,
                          IMessageDisplayer ui,
                          IMineralDatabase mineralDatabase,
                          IElementDatabase elementDatabase,
                          IWelterenMineralAnalyser mineralAnalyser,
                          IElementalAnalyser elementAnalyser,
                          IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory,
                          IMineralReferenceDbContextFactory mreDbContextFactory,
                          IXRayDbContextFactoryFactory dbContextFactoryFactory,
                          IDemonstrationSecondaryListFactoryFactory copperSulfideListFactoryFactory,
                          IRawPyramidAccessFactory pyramidAccessFactory,
                          IPyramidInfoLoader pyramidInfoLoader)
        {
            _measurementDataSource = measurementDataSource;
            _ui = ui;
            _mineralDatabase = mineralDatabase;
            _elementDatabase = elementDatabase;
            _mineralAnalyser = mineralAnalyser;
            _elementAnalyser = elementAnalyser;
            _mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
            _mreDbContextFactory = mreDbContextFactory;
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _pyramidAccessFactory = pyramidAccessFactory;
            _pyramidInfoLoader = pyramidInfoLoader;
            _copperSulfideListFactoryFactory = copperSulfideListFactoryFactory;
            // Measurement-level data is built once here and read by the calibration, SEM
            // configuration and load-check members further down.
            _measurementData = MeasurementDataFactory.Create(_measurementDataSource, _dbContextFactoryFactory);
            // The processed-results factory is resolved through the service locator's factory
            // delegate and bound to this measurement source; loading, deleting and classifying
            // results all go through it.
            _processedResultsFactory =
                ServiceLocator.Current.
                               GetInstance<ProcessedResultsFactoryFactory>().
                               Invoke(_measurementDataSource);
        }

        /// <summary>
        ///   Loads the most recently known results for this processing measurement
        /// </summary>
        /// <param name="forceAutoDelete">Will delete the data from the process after it's been loaded</param>
        /// <param name="progressDisplay"> </param>
        /// <returns> </returns>
        public bool TryLoadData(out MeasurementResults data, bool forceAutoDelete, IProgressDisplay progressDisplay)
        {
            // Points the shared DataLocation at this measurement's folder and Id before anything
            // else is read.
            ServiceLocator.Current.GetInstance<DataLocation>().Update(_measurementDataSource.DataFolder, _measurementDataSource.Id);
            data = null;
            string resultsDataFolderPath;

            // Only Complete carries on to load; Corrupt, NoClassifiedConstituentsPresent and
            // Incompatible also delete the stored results, NeverClassified and Incomplete leave
            // them in place, and any other value throws.
            switch (_processedResultsFactory.CanCreate)
            {
                case ProcessedResultsCreation.Complete:
                    resultsDataFolderPath = _processedResultsFactory.DataFolder;
                    break;

                case ProcessedResultsCreation.NeverClassified:
                    progressDisplay.CurrentStateText = "The data is not available";
                    return false;

                case ProcessedResultsCreation.Corrupt:
                    _processedResultsFactory.DeleteResults(true);
                    progressDisplay.CurrentStateText = "The data appears to be corrupt";
                    return false;

                case ProcessedResultsCreation.NoClassifiedConstituentsPresent:
                    _processedResultsFactory.DeleteResults(true);
                    progressDisplay.CurrentStateText =
                        "There were no classified pixels. " +
                        "Possibly caused by a EDS threshold in the recipe that removed every pixel";
                    return false;

                case ProcessedResultsCreation.Incompatible:
                    _processedResultsFactory.DeleteResults(true);
                    progressDisplay.CurrentStateText = "The data comes from an incomaptible version";
                    return false;

                case ProcessedResultsCreation.Incomplete:
                    progressDisplay.CurrentStateText = "Classification was interrupted and must be classified again";
                    return false;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            progressDisplay.SetProgressState(ProgressStates.LoadingDataProgressState);
            var classifiedRecipeId = GetClassifiedRecipeId();

            // A null Id means no database file, no matching tile set or no recorded recipe, so
            // nothing can be loaded.
            if (classifiedRecipeId == null)
            {
                return false;
            }

            // to purge the thread - we do it now since we need to open the database a little later.
            string classifiedRecipeName;
            try
            {
                // Waits for any background classification, then loads the recipe into the shared
                // analysers and databases; a RecipeMissingException becomes a false result rather
                // than an error.
                classifiedRecipeName = ReloadMineralAndElementData(classifiedRecipeId);
            }
            catch (RecipeMissingException)
            {
                return false;
            }

            var pyramidDataFolder = _measurementDataSource.PyramidFolder();

            var pyramidDataPaths = new PyramidDataPaths(pyramidDataFolder);
            // Lazy query over the reloaded mineral database that keeps only ranges whose pyramid
            // folder exists; with ranges A and B and only A's folder on disk it yields A. It is
            // enumerated by ToList below, before any deletion happens.
            var compositionalRangeIds =
                _mineralDatabase.CompositionalRangesById
                                .Where(cr => Directory.Exists(pyramidDataPaths.PathToMineralPyramid(cr.Key.AsUniqueString())))
                                .Select(kvp => kvp.Key);

            var bseReporting = LoadBseReport();
            // Built after ReloadMineralAndElementData, so it is given the mineral and element
            // databases already updated for the classified recipe.
            var processedResults = _processedResultsFactory.Create(_mineralDatabase, _elementDatabase, Tuple.Create(classifiedRecipeId, classifiedRecipeName), bseReporting);

            // The callback lets the results delete their own stored data later through the same
            // factory.
            var results = new MeasurementResults(resultsDataFolderPath, compositionalRangeIds.ToList(), () => { _processedResultsFactory.DeleteResults(true); })
                          {
                              ProcessedImages = processedResults,
                              MeasurementProperties = _measurementData.MeasurementProperties
                          };

            // With forceAutoDelete the results are fully built and then the stored data is
            // deleted, so the caller gets false and data stays null.
            if (forceAutoDelete)
            {
                _processedResultsFactory.DeleteResults(true);
                return false;
            }

            data = results;
            return true;
        }

        /// <summary>
        /// Connects read-only to the measurement database and builds the BSE report for the
        /// measurement's Guid from that context.
        /// </summary>
        private IBseReporting LoadBseReport()
        {
            var dbFactory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(_measurementDataSource.DataFolder);
            using (var context = dbFactory.Connect(DbConnectMode.ReadOnly))
            {
                var bseInfo = BseReporting.CreateFromContext(_measurementDataSource.Guid(), context);
                return bseInfo;
            }
        }

        public TileSet.MeasurementModes MeasurementMode
        {
            get
            {
                // NoEds is reported when no database or tile set is found.
                var measurementMode = TileSet.MeasurementModes.NoEds;
                OpenDatabaseAndFindTileSet((db, tileSet) =>
                                           {
                                               measurementMode = tileSet.MeasurementMode;
                                           });
                return measurementMode;
            }
        }

        /// <summary>
        /// EDS pixel spacing divided by BSE pixel spacing, e.g. 2.0 µm over 0.5 µm gives 4; it
        /// stays 1 without a tile set, without an EDS spacing, or when either spacing is zero or
        /// negative, which also avoids dividing by zero.
        /// </summary>
        public double BseEdsRelativeResolutionRatio
        {
            get
            {
                double ratio = 1;
                OpenDatabaseAndFindTileSet((db, tileSet) =>
                                           {
                                               if (tileSet.EdsPixelSpacingMicrons.HasValue)
                                               {
                                                   if (tileSet.EdsPixelSpacingMicrons.Value > 0 && tileSet.BsePixelSpacingMicrons > 0)
                                                   {
                                                       ratio = tileSet.EdsPixelSpacingMicrons.Value / tileSet.BsePixelSpacingMicrons;
                                                   }
                                               }
                                           });
                return ratio;
            }
        }



        /// <summary>
        /// Reads through StitchInformation, so the first access may open the database.
        /// </summary>
        public Size AcquisitionTileSizePixels
        {
            get { return StitchInformation.AcquisitionTileSize; }
        }

        public IStitchInformation StitchInformation
        {
            get
            {
                // Double-checked: the unlocked test skips the lock once a value is cached, and the
                // second test inside the lock keeps two threads from both querying the database.
                if (_cachedStitchInformation == null)
                {
                    lock (_stitchInformationLock)
                    {
                        if (_cachedStitchInformation == null)
                        {
                            OpenDatabaseAndFindTileSet((db, tileSet) =>
                                                       {
                                                           // GetStitchInformation runs inside the callback
                                                           // because it needs the still-open connection.
                                                           _cachedStitchInformation = db.GetStitchInformation(tileSet);
                                                       });
                        }
                    }
                }

                return _cachedStitchInformation;
            }
        }

        /// <summary>
        /// Reads the recipe from the mineral reference database, by the Guid recorded on the
        /// measurement's tile set.
        /// </summary>
        public Recipe GetClassifiedRecipe()
        {
            var recipeId = GetClassifiedRecipeId();
            using (var db = _mreDbContextFactory.Connect(DbConnectMode.ReadOnly))
            {
                return db.RecipesList.Find(recipeId.AsGuid);
            }
        }

        /// <summary>
        /// Returns the classified recipe's name after loading it from the measurement database and
        /// pushing its reference data into the analysers, the element database and the mineral
        /// database; throws RecipeMissingException when the database has no recipes or lacks the
        /// requested one.
        /// </summary>
        private string ReloadMineralAndElementData(RecipeId classifiedRecipeId)
        {
            var dbFactory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(_measurementDataSource.DataFolder);
            // Must finish before the shared analysers and databases below are changed, since a
            // running classification task uses the same instances.
            WaitForBackgroundThreadToTerminate();

            Recipe classifiedRecipe;
            using (var db = dbFactory.Connect(DbConnectMode.ReadOnly))
            {
                var currentRecipes = db.RecipesList;
                // A NullReferenceException while reading the recipe list is reported as
                // RecipeMissingException, so TryLoadData returns false instead of failing.
                try
                {
                    if (!currentRecipes.Any())
                    {
                        throw new RecipeMissingException("There were no recipes found in this measurement and you need to reclassify it so that one can be stored");
                    }
                }
                catch (NullReferenceException nre)
                {
                    throw new RecipeMissingException("Unable to load recipe list", nre);
                }

                // The calibration below is keyed by the first tile set in the database, or by
                // Guid.Empty when there is none.
                var tileSetId = db.TileSets.FirstOrDefault()?.Id;
                var classifiedRecipeGuid = classifiedRecipeId.AsGuid;
                classifiedRecipe = currentRecipes.FirstOrDefault(recipe => recipe.Guid == classifiedRecipeGuid);
                if (classifiedRecipe == null)
                {
                    throw new RecipeMissingException($"Attempted to find find recipe {classifiedRecipeId} but couldn't locate it\r\nThere were {currentRecipes.Count()} recipes stored within this database");
                }

                // Variations are computed against the measurement's SEM configuration, which comes
                // from _measurementData.
                var mineralReferenceData = _mineralReferenceDataLoaderFactory
                                           .CreateFromResultsDatabase()
                                           .LoadRecipeAndComputeVariations(db,
                                                                           classifiedRecipe.Id,
                                                                           MeasurementSemConfiguration);

                var measurementCalibrationInfo = EdsCalibrationPersistence.LoadCalibrationFromDatabase(db, tileSetId ?? Guid.Empty);
                // The analysers receive both the system calibration held by _measurementData and
                // the calibration just loaded from this database.
                mineralReferenceData.ApplyToAnalyzers(_mineralAnalyser, _elementAnalyser, MeasurementCalibrationInfo, measurementCalibrationInfo);
                mineralReferenceData.UpdateElementDatabase(_elementDatabase);
                mineralReferenceData.UpdateMineralDatabase(_mineralDatabase);
                return classifiedRecipe.Name;
            }
        }

        public IEdsSystemCalibration MeasurementCalibrationInfo
        {
            get { return _measurementData.MeasurementCalibrationInfo; }
        }

        public IEdsDetectorCalibration EdsPeakAlignmentAndDetectorResolutionCalibration
        {
            get { return _measurementData.EdsPeakAlignmentAndDetectorResolutionCalibration; }
        }

        public ISemConfiguration MeasurementSemConfiguration
        {
            get
            {
                return _measurementData.MeasurementSemConfiguration;
            }
        }

        /// <summary>
        /// Always throws, wrapping the message and cause in a DataLoadException; ProcessData's
        /// catch blocks use it, so a failed classification faults the task with a
        /// DataLoadException.
        /// </summary>
        private void ThrowException(string specificErrorMessage, Exception innerException = null)
        {
            throw new DataLoadException(specificErrorMessage, innerException);
        }

        public Task ProcessDataAsync(RecipeId recipeId, IProgressDisplay progressDisplay, Action<double> updateScaleBar, string sumSpectrumFileExtension,
                                     long minimumSpectrumCountForQuantification, bool? includeEdgeParticles, ICollection<Rectangle> roiRegionsToReclassify = null)
        {
            // Cleared first so a cancel requested before this run does not stop it; the task is
            // kept so CancelProcessingAsync and WaitForBackgroundThreadToTerminate can reach it.
            _cancel.Reset();
            _processingTask = Task.Run(() => ProcessData(recipeId, progressDisplay, updateScaleBar, sumSpectrumFileExtension, minimumSpectrumCountForQuantification, includeEdgeParticles, roiRegionsToReclassify));
            return _processingTask;
        }

        private void ProcessData(RecipeId recipeId, IProgressDisplay progressDisplay, Action<double> updateScaleBar, string sumSpectrumFileExtension, 
                                 long minimumSpectrumCountForQuantification, bool? includeEdgeParticles, ICollection<Rectangle> roiRegionsToReclassify = null)
        {
            // Pool threads are reused, so the name is set only when the thread does not have one
            // yet.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "Nanomin Main Classification Thread";
            }

            string message1;
            // Callers must check MeasurementOkToLoad first; this exception is thrown outside the
            // try below, so it is not wrapped in a DataLoadException.
            if (!MeasurementOkToLoad(out message1))
            {
                throw new InvalidOperationException($"ProcessDataAsync should not be called if MeasurementOkToLoad is false. {message1}");
            }
            // The analysis runs inside a scope created with Idle process priority and Lowest
            // thread priority.
            using (new ProcessPriorityIdle(System.Diagnostics.ProcessPriorityClass.Idle, ThreadPriority.Lowest))
            {
                try
                {
                    var measurementAnalyserFactory =
                        ServiceLocator.Current.GetInstance<MeasurementAnalyser.Factory>();

                    var pyramidDataPaths = new PyramidDataPaths(_processedResultsFactory.DataFolder);
                    // Deferred so the analyser opens BSE pyramid access only when it asks; each
                    // call reloads the pyramid info from the BSE texture-layer path under the
                    // processed-results folder.
                    Func<IRawPyramidAccess> createPyramidAccess = () =>
                    {
                        var pyramidInfo = _pyramidInfoLoader.LoadFromPath(pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse));
                        return _pyramidAccessFactory.Create(pyramidInfo);
                    };

                    // Owned from Autofac disposes the analyser, and the dependencies created for
                    // it, when the using block ends.
                    using (Owned<MeasurementAnalyser> analyser =
                        measurementAnalyserFactory.Invoke(_measurementDataSource,
                                                          _mineralDatabase,
                                                          _elementDatabase,
                                                          _mineralAnalyser,
                                                          _elementAnalyser,
                                                          _copperSulfideListFactoryFactory,
                                                          createPyramidAccess))
                    {
                        // Receives the shared cancel event, so CancelProcessingAsync can stop a
                        // running classification.
                        analyser.Value.Analyse(recipeId, _processedResultsFactory, progressDisplay, _cancel, updateScaleBar, _ui, _mreDbContextFactory, sumSpectrumFileExtension,
                                               minimumSpectrumCountForQuantification, includeEdgeParticles, roiRegionsToReclassify);

                        progressDisplay.CheckIfCancelIsPending();
                    }
                }
                catch (PathTooLongException
                    pathTooLongException)
                {
                    const string specificErrorMessage =
                        "The measurement data path is too long to process, please use a shorter folder path.";
                    ThrowException(specificErrorMessage, pathTooLongException);
                }
                catch (AggregateException aggregateEx)
                {
                    var innerErrorMessage =
                        aggregateEx.ConcatenateInnerErrorMessagess(
                            exceptionSeparator);
                    var specificErrorMessage = $"Unable to classify - {innerErrorMessage}";
                    ThrowException(specificErrorMessage, aggregateEx);
                }
                catch (Exception ex)
                {
                    var innerErrorMessage =
                        ex.ConcatenateInnerErrorMessagess(
                            exceptionSeparator);
                    var specificErrorMessage = $"Unable to classify - {innerErrorMessage}";
                    ThrowException(specificErrorMessage, ex);
                }
            }
        }

        public Task CancelProcessingAsync()
        {
            // Sets the event and hands back the running task so the caller can await its end; with
            // no task, an already completed Task<bool> is returned.
            _cancel.Set();
            return _processingTask ?? Task.FromResult(false);
        }

        public bool IsPendingCancel
        {
            // WaitOne with a zero timeout tests the event without blocking.
            get { return _cancel.WaitOne(0); }
        }

        /// <summary>
        /// Blocks until the last classification task ends and then forgets it; a faulted task
        /// rethrows here as an AggregateException. With no task, the cancel event is cleared
        /// instead.
        /// </summary>
        public void WaitForBackgroundThreadToTerminate()
        {
            if (_processingTask != null)
            {
                _processingTask.Wait();
                _processingTask = null;
            }
            else
            {
                _cancel.Reset();
            }
        }

        public IMessageDisplayer UiManager
        {
            get { return _ui; }
        }

        public void Delete()
        {
            // Deletes this measurement's processed results through the same factory used for
            // loading.
            _processedResultsFactory.DeleteResults(true);
        }

        public bool MeasurementOkToLoad(out string errorMessage)
        {
            return _measurementData.MeasurementOkToLoad(out errorMessage);
        }

        #region Nested type: Factory

        /// <summary>
        /// Delegate factory: callers pass these five values and the remaining constructor
        /// dependencies are supplied by the container.
        /// </summary>
        public delegate DataLoader Factory(IMeasurementDataSource measurementDataSource,
                                           IMineralDatabase mineralDatabase,
                                           IElementDatabase elementDatabase,
                                           IWelterenMineralAnalyser mineralAnalyser,
                                           IElementalAnalyser elementAnalyser);

        #endregion
    }
}
