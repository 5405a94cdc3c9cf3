/*
 * Turns a measurement's BSE map tiles into particle models, and finds and saves porosity for
 * particles already in the measurement database. Run cancels and waits out any earlier run and
 * reads the tile set's segmentation settings. It then starts one background task that segments the
 * maps, builds particles and their properties in parallel, optionally finds porosity, and passes
 * the result to MeasuredPointParticleBuilder.GenerateAndSave. The token source and the two task
 * fields are state shared by Run and both cancel methods, which signal the token, hand back the
 * task and clear the fields. The static save method writes particles, fragments, properties and
 * porosity in sorted batches inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClassifiedResult;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.MapsSource;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.Database.ParticleReading;
using ImageProcessing.ParticleCollection;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using ImageProcessing.SampleSegmentation;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.SegmentationSettings;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using WelterenMineralModel.Classification;
using WelterenMineralModel.MineralDatabase;
using Welteren.Report.Types;

namespace WelterenMineralModel.Reporting
{
    public class ParticulationRunner : IParticulationRunner
    {
        /// <summary>
        /// Smallest particle size given to the splitter, in pixels; CreateParticleModels turns it
        /// into microns using the tile set's BSE pixel spacing.
        /// </summary>
        private const int minimumParticleSizeHintInPixels = 1;

        /// <summary>
        /// After Run this and _porosityCalculationTask refer to the same task. Each cancel method
        /// clears only its own field, so one can still be set after the other was cleared.
        /// </summary>
        private Task<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle[]>
            _particleCreationTask;

        private Task<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle[]> _porosityCalculationTask;
        /// <summary>
        /// Set by Run and nulled by either cancel method; null means there is no run left to
        /// signal.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private IXRayDbContextFactoryFactory _xrayDbFactoryFactory;
        private readonly IParticleDbFactory _particleDbFactory;
        private readonly IPropertyCalculatorFactory _propertyCalculatorFactory;
        private readonly ILiberationAreaCalculationService _liberationAreaCalculationService;
        private readonly ILiberationPerimeterCalculationService _liberationPerimeterCalculationService;
        private readonly IESDCalculationService _esdCalculationService;
        private IMineralDatabase _mineralDatabase;
        private readonly ISampleSegmentationSettingsFileHandler _sampleSegmentationSettingsFileHandler;
        private readonly IPorosityService _porosityService;


        /// <summary>
        /// Only stores the services; each run and save method builds its own database contexts from
        /// the factories.
        /// </summary>
        public ParticulationRunner(IMineralDatabase mineralDatabase,
            IXRayDbContextFactoryFactory xrayDbFactoryFactory,
            IParticleDbFactory particleDbFactory,
            IPropertyCalculatorFactory particleCalculatorFactory,
            ILiberationAreaCalculationService liberationAreaCalculationService,
            ILiberationPerimeterCalculationService liberationPerimeterCalculationService,
            IESDCalculationService esdCalculationService,
            ISampleSegmentationSettingsFileHandler sampleSegmentationSettingsFileHandler,
            IPorosityService porosityService)
        {
            _mineralDatabase = mineralDatabase;
            _xrayDbFactoryFactory = xrayDbFactoryFactory;
            _particleDbFactory = particleDbFactory;
            _propertyCalculatorFactory = particleCalculatorFactory;
            _liberationAreaCalculationService = liberationAreaCalculationService;
            _liberationPerimeterCalculationService = liberationPerimeterCalculationService;
            _esdCalculationService = esdCalculationService;
            _sampleSegmentationSettingsFileHandler = sampleSegmentationSettingsFileHandler;
            _porosityService = porosityService;
        }

        /// <summary>
        /// Returns the worker task at once. It yields the built particles, or an empty array if an
        /// ArgumentException is thrown while building or saving them.
        /// </summary>
        public Task<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle[]> Run(
            IMeasurementDataSource measurementDataSource,
            Guid tilesetGuid,
            double bseThreshold,
            PorositySettings porosityThreshold,
            IProgressDisplay progressDisplay)
        {
            // Cancels any earlier run and blocks until it ends, so two runs never write particle
            // results for the same measurement at once. How the earlier run ended (cancelled or
            // failed) is for its own caller to see: WaitAny does not throw it into this run.
            Task.WaitAny(CancelParticleGenerationTask());

            string datadirectory = measurementDataSource.DataFolder;

            // Migrates the measurement database before any connection below or in the worker is
            // opened in ReadonlyNotMigrationSafe mode.
            var xrayDbContextFactory = _xrayDbFactoryFactory.Create(datadirectory);
            xrayDbContextFactory.MigrateToLatest();

            IPixelPereimeterStageCoordinateCalculator perimeterCentroidFactory;
            SampleSegmentationSettings sampleSegmentationSettings;
            ParticleSplitterAlgorithm particleSplitterAlgorithm;
            using (var context = xrayDbContextFactory.Connect(DbConnectMode.ReadonlyNotMigrationSafe))
            {
                // Built while this context is open and later handed to the property calculator,
                // which turns particle pixels into stage coordinates.
                perimeterCentroidFactory = new PixelPereimeterStageCoordinateCalculator(context, tilesetGuid);

                // If several settings rows exist for the tile set, the first one returned is used.
                SegmentationSettings segmentationSettings = context.AcquisitionSegmentationSettings
                    .FirstOrDefault(s => s.TileSet_Id == tilesetGuid);
                // No stored settings for this tile set: default splitter settings and the Old
                // algorithm are used.
                if (segmentationSettings == null)
                {
                    sampleSegmentationSettings = new SampleSegmentationSettings()
                    {
                        ParticleSplitterSettings = new ParticleSplitterSettings()
                    };
                    particleSplitterAlgorithm = ParticleSplitterAlgorithm.Old;
                }
                else
                {
                    sampleSegmentationSettings =
                        _sampleSegmentationSettingsFileHandler.ReadFromMemory(
                            segmentationSettings.SegmentationSettingsXmlString);
                    // Enum.Parse is case-sensitive and throws on a name that is not a member. It
                    // runs outside the worker, so such a throw leaves Run itself after the earlier
                    // run has already been cancelled.
                    particleSplitterAlgorithm = (ParticleSplitterAlgorithm) Enum.Parse(
                        typeof(ParticleSplitterAlgorithm),
                        segmentationSettings.ParticleSplitAlgorithm);
                }
            }

            // Progress is reset to zero before the worker starts, so a display never shows a value
            // left over from the earlier run.
            progressDisplay?.SetProgressState(ProgressStates.ParticulationProgressState);
            progressDisplay?.UpdateProgress(0);
            
            var cancellationTokenSource = new CancellationTokenSource();
            // Stored in the field so CancelParticleGenerationTask and CancelPorosityGenerationTask
            // can signal it. The worker takes the token of its own run, which a cancel leaves in
            // place when it clears the field.
            _cancellationTokenSource = cancellationTokenSource;
            var cancellationToken = cancellationTokenSource.Token;
            
            // The run's porosity is found within this task, and the shared token stops it, so it
            // is the task either cancel hands back to wait for.
            _porosityCalculationTask = _particleCreationTask = Task.Run(() =>
            {
                // Runs on a thread-pool thread; everything it uses was captured as locals, so
                // later changes to the fields do not reach it.
                try
                {
                    // Segments the maps and builds the particle models; porosity is found here too
                    // when it is enabled.
                    var particles = CreateParticleModels(measurementDataSource, tilesetGuid,
                        bseThreshold, perimeterCentroidFactory, sampleSegmentationSettings,
                        particleSplitterAlgorithm, porosityThreshold, progressDisplay, cancellationToken);

                    var particleBuilder = new MeasuredPointParticleBuilder(xrayDbContextFactory, tilesetGuid);
                    // A NullProgressDisplay is used in place of a missing display, so the builder
                    // is never given null.
                    particleBuilder.GenerateAndSave(particles, progressDisplay ?? new NullProgressDisplay(), true);

                    return particles;
                }
                catch (ArgumentException)
                {
                    return Array.Empty<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle>();
                }
            });

            // Also kept in _particleCreationTask, so a later Run or cancel can wait on this same
            // task.
            return _particleCreationTask;
        }

        private Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle[] CreateParticleModels(
            IMeasurementDataSource measurementDataSource, Guid tilesetGuid, double bseThreshold,
            IPixelPereimeterStageCoordinateCalculator perimeterCentroidFactory,
            SampleSegmentationSettings sampleSegmentationSettings,
            ParticleSplitterAlgorithm particleSplitterAlgorithm,
            PorositySettings porosityThreshold, IProgressDisplay progressDisplay, CancellationToken cancellationToken)
        {
            string datadirectory = measurementDataSource.DataFolder;
            // The dataset reads the BSE pyramid output stored for this tile set's id under the
            // measurement's data folder.
            var mapsDataset =
                new MapsDataset(BsePyramid.MapsOutputDirectory(datadirectory, tilesetGuid.ToString()));

            var sampleSegmentor = new SampleSegmentor();
            sampleSegmentor.ParticleSplitAlgorithm = particleSplitterAlgorithm;

            // Null-checked as the calls in Run are, since Run allows no progress display.
            progressDisplay?.SetProgressState(new ParticulationProgressState());

            // Read before segmentation because the splitter needs sizes in microns, not pixels.
            double bsePixelSizeInMicrons = GetBsePixelSpacingMicrons(datadirectory, tilesetGuid);
            // The cast to short drops the fraction: a threshold of 37.9 becomes 37.
            sampleSegmentationSettings.ParticleSplitterSettings.BackgroundThreshold = (short) bseThreshold;
            sampleSegmentationSettings.ParticleSplitterSettings.BsePixelSizeInMicrons = bsePixelSizeInMicrons;
            // With a hint of 1 pixel and a spacing of 0.5 microns, the minimum particle size is
            // 0.5 microns.
            sampleSegmentationSettings.ParticleSplitterSettings.MinimumParticleSizeInMicrons =
                minimumParticleSizeHintInPixels * bsePixelSizeInMicrons;

            // Only this segmentation step gets the token. Building properties and finding porosity
            // afterwards run without checking it.
            IParticleCollection particleCollection = sampleSegmentor.FindParticles(
                mapsDataset, sampleSegmentationSettings.ParticleSplitterSettings, cancellationToken,
                progressDisplay);
            var particleModels = CreateParticleModels(measurementDataSource, mapsDataset.TileProvider, tilesetGuid,
                particleCollection, perimeterCentroidFactory, porosityThreshold, bsePixelSizeInMicrons);
            return particleModels;
        }
        
        /// <summary>
        /// Takes the BSE pixel spacing from the tile set row. Find looks the row up by key; if no
        /// tile set has this id it returns null and reading the spacing throws.
        /// </summary>
        private double GetBsePixelSpacingMicrons(string datadirectory, Guid tilesetId)
        {
            // RetryCount 7 and a one-second interval are handed to the factory, which decides how
            // to apply them when connecting.
            var retryStrategySettings = new RetryStrategySettings()
            {
                RetryCount = 7,
                RetryInterval = TimeSpan.FromSeconds(1)
            };
            double bsePixelSpacingMicrons;
            using (var mreDbContext = _xrayDbFactoryFactory
                       .CreateFactoryForEmptyMeasurementDb(datadirectory, retryStrategySettings).Connect(
                           DbConnectMode.ReadonlyNotMigrationSafe))
            {
                bsePixelSpacingMicrons = mreDbContext.TileSets.Find(tilesetId)
                    .BsePixelSpacingMicrons;
            }

            return bsePixelSpacingMicrons;
        }


        private Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle[] CreateParticleModels(
            IMeasurementDataSource measurementDataSource,
            ITileProvider tileProvider,
            Guid tilesetId,
            IParticleCollection particleCollection,
            IPixelPereimeterStageCoordinateCalculator perimeterCentroidFactory,
            PorositySettings porosityThreshold,
            double bsePixelSpacingMicrons)
        {
            // One calculator is shared by every particle; the pixel spacing lets it express sizes
            // in microns.
            IPropertyCalculator propertyCalculator = _propertyCalculatorFactory.Create(_mineralDatabase,
                _liberationAreaCalculationService, _liberationPerimeterCalculationService,
                _esdCalculationService, perimeterCentroidFactory, bsePixelSpacingMicrons);

            // Builds one model per segmented particle, in the same order as the collection.
            var particles = CreateParticles(_particleDbFactory, tileProvider, tilesetId, particleCollection,
                propertyCalculator);

            // Porosity is looked for only when the settings enable it; otherwise the particles are
            // returned as built.
            if (porosityThreshold.Enabled)
            {
                _porosityService.FindPorosityInParticles(measurementDataSource, particles, porosityThreshold);
            }

            return particles;
        }

        /// <summary>
        /// Creates a database particle for each segmented particle and fills in its properties.
        /// </summary>
        private static Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle[] CreateParticles(
            IParticleDbFactory particleDbFactory, ITileProvider tileProvider, Guid tilesetId,
            IParticleCollection particleCollection, IPropertyCalculator propertyCalculator
        )
        {
            // The array is sized up front, and each index is written by exactly one iteration.
            // Parallel iterations therefore never share a slot, and result order matches the
            // collection whatever order the iterations finish in.
            var particles = new Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle[particleCollection.Particles
                .Count];
            // In release builds the factory and calculator are called from several threads at
            // once, so both must allow concurrent calls.
            ParallelForLoopExtensions.RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(
                particleCollection.Particles.Count,
                i =>
                {
                    IParticle<byte> clasifiedParticle = particleCollection.Particles[i];

                    // The particle's bounding box in pixels is given by its left, top, width and
                    // height, together with its per-class data.
                    var particle = particleDbFactory.Create(tilesetId, tileProvider,
                        new Rectangle(clasifiedParticle.Left, clasifiedParticle.Top,
                            clasifiedParticle.Width, clasifiedParticle.Height), clasifiedParticle.Data);

                    // Summed over all of the particle's data entries: entries with 120 and 30
                    // pixels give 150. Pixels of internal porosity count as foreground.
                    var numberOfForeGoundPixels =
                        clasifiedParticle.Data.Sum(f => f.PixelCountIncludingInternalPorosity);
                    // Summed over the same data entries to give the particle's total intensity.
                    var foregroundIntensity = clasifiedParticle.Data.Sum(f => f.GreensCount);

                    propertyCalculator.Calculate(particle, numberOfForeGoundPixels,
                        foregroundIntensity);

                    particles[i] = particle;
                });
            return particles;
        }


        /// <summary>
        /// Recomputes porosity for every particle already stored in the measurement database; it
        /// saves nothing, which is left to SavePorosityToDatabase.
        /// </summary>
        public IReadOnlyCollection<ParticleFragmentPorosity> FindPorosityInAllParticles(
            IMeasurementDataSource measurementDataSource,
            PorositySettings porosityThreshold)
        {
            // Both cancel methods share the same token source, so this also cancels a running
            // particulation, clears the token source it uses and waits for it to end (without
            // throwing its cancellation here).
            Task.WaitAny(CancelPorosityGenerationTask());
            // Even when porosity is disabled, the cancel above has already run, so a running
            // particulation is stopped either way.
            if (!porosityThreshold.Enabled)
                return new ParticleFragmentPorosity[0];

            var datadirectory = measurementDataSource.DataFolder;
            // The particles are detached from their context, so the porosity service works on them
            // without tracking changes back to the database.
            var particles = new ParticleReader(_xrayDbFactoryFactory.Create(datadirectory))
                .ReadAllParticlesAndDetachFromContext();


            return _porosityService.FindPorosityInParticles(measurementDataSource, particles, porosityThreshold);
        }


        /// <summary>
        /// Replaces the stored porosity with the given set, written in database order.
        /// </summary>
        public void SavePorosityToDatabase(string dataFolder, IEnumerable<ParticleFragmentPorosity> porosity,
            IProgressDisplay progressDisplay)
        {
            // Puts the entries into the order the database expects before they are written.
            var sorted = ParticleFragmentPorosity.SortIntoDatabaseOrder(porosity);
            using (var context =
                _xrayDbFactoryFactory.Create(dataFolder).Connect(DbConnectMode.ReadWriteAllowMigration))
            {
                context.SavePorosityAndDeleteExisting(sorted);
            }
        }

        /// <summary>
        /// Writes every particle through change tracking in a single SaveChanges call instead of
        /// using the batch writers.
        /// </summary>
        [Obsolete]
        public void SaveParticlesToDatabaseNaiveOldMethod(string datadirectory, Guid tilesetGuid,
            IEnumerable<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle> newParticles,
            IProgressDisplay progressDisplay)
        {
            IEnumerable<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle> updatedParticles = newParticles;
            using (var context = _xrayDbFactoryFactory
                       .CreateFactoryForEmptyMeasurementDb(datadirectory,
                           retryStrategySettings: null)
                       .Connect(DbConnectMode.ReadWriteAllowMigration))
            {
                // Old results are removed before the transaction begins, then the background
                // particle and the new particles are added inside it.
                context.ClearParticleResults(progressDisplay);
                using (IDbTransaction transaction = context.OpenConnectionAndBeginTransaction())
                {
                    context.ParticlesWithBackground.Add(
                        Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle.CreateBackgroundParticle(
                            tilesetGuid));
                    context.ParticlesWithBackground.AddRange(updatedParticles);
                    context.SaveChanges();
                    transaction.Commit();
                }
            }

            progressDisplay?.UpdateProgress(100);
        }

        /// <summary>
        /// Opens its own read-write context, delegates to SaveParticlesToDatabaseWithContext, and
        /// reports 100 percent only after that context is disposed.
        /// </summary>
        public void SaveParticlesToDatabase(string datadirectory, Guid tilesetGuid,
            IEnumerable<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle> newParticles,
            IProgressDisplay progressDisplay)
        {
            using (var context = _xrayDbFactoryFactory
                       .CreateFactoryForEmptyMeasurementDb(datadirectory,
                           retryStrategySettings: null)
                       .Connect(DbConnectMode.ReadWriteAllowMigration))
            {
                SaveParticlesToDatabaseWithContext(context, tilesetGuid, newParticles, progressDisplay);
            }

            progressDisplay?.UpdateProgress(100);
        }


        /// <summary>
        /// Clears the existing results and then writes the new ones to the given context. Callers
        /// may supply a context they already hold open.
        /// </summary>
        public static void SaveParticlesToDatabaseWithContext(IXRayDbContext context, Guid tilesetGuid,
            IEnumerable<Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle> newParticles,
            IProgressDisplay progressDisplay)
        {
            context.ClearParticleResults(progressDisplay);

            // The background particle is saved at once, before the transaction, so it exists
            // before the batch writes start.
            context.ParticlesWithBackground.Add(
                Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle.CreateBackgroundParticle(tilesetGuid));
            context.SaveChanges();
            
            // Sorting starts as tasks. The fragment and property sorts chain off the particle
            // sort, so they can still be running while particles are being written.
            var sortedParticlesTask = SqliteGuidSorter.SortBySqlGuid(newParticles, p => p.Id);
            var sortedParticleFragmentsTask =
                SqliteGuidSorter.SortEmbeddedEntityFromPreviousTask(sortedParticlesTask,
                    sortedParticles => sortedParticles.SelectMany(p => p.ParticleFragments).ToList(),
                    pf => pf.Id);
            var sortedParticlePropertiesTask =
                SqliteGuidSorter.SortEmbeddedEntityFromPreviousTask(sortedParticlesTask,
                    sortedParticles => sortedParticles.Select(p => p.PropertyData).ToList(),
                    pp => pp.Id);
            
            // Particles are written before the fragments and properties taken from them, and
            // fragments before their porosity. Each Wait only blocks until the sort that the next
            // writer needs has finished.
            using (IDbTransaction transaction = context.OpenConnectionAndBeginTransaction())
            {
                sortedParticlesTask.Wait();
                var particleWriter = new BatchParticleWriter(context, transaction);
                particleWriter.WriteToDb(sortedParticlesTask.Result);
                
                sortedParticleFragmentsTask.Wait();
                var fragmentWriter = new BatchParticleFragmentWriter(context, transaction);
                fragmentWriter.WriteToDb(sortedParticleFragmentsTask.Result);
                
                sortedParticlePropertiesTask.Wait();
                var propertyWriter = new BatchParticlePropertyWriter(context, transaction);
                propertyWriter.WriteToDb(sortedParticlePropertiesTask.Result);

                // Fragments without porosity are skipped: three fragments with porosity on only
                // one give one porosity row.
                var porosity = sortedParticleFragmentsTask.Result
                    .Select(pf => pf.Porosity)
                    .Where(pfp => pfp != null);
                var porosityWriter = new BatchParticleFragmentPorosityWriter(context, transaction);
                porosityWriter.WriteToDb(porosity);

                context.SaveChanges();
                // If any writer throws, Commit is never reached, and disposing the uncommitted
                // ADO.NET transaction rolls back the batch writes.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Signals the shared token and hands back the running task to wait on. Run waits on it so
        /// that a new run starts only after the old one has ended.
        /// </summary>
        public Task CancelParticleGenerationTask()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                Task result = _particleCreationTask;

                _cancellationTokenSource = null;
                _particleCreationTask = null;
                return result;
            }

            _cancellationTokenSource = null;
            _particleCreationTask = null;
            // With nothing running, a completed task is returned, so Task.WaitAny in the callers
            // returns at once.
            return Task.FromResult(false);
        }

        public Task CancelPorosityGenerationTask()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                // Hands back the porosity task (the running particulation) for the caller to wait
                // on. This cancels the shared token source and sets it to null.
                Task result = _porosityCalculationTask;

                _cancellationTokenSource = null;
                _porosityCalculationTask = null;
                return result;
            }

            // Clears the fields even when there is no source to cancel, so a stale porosity task
            // from an earlier cancel is dropped.
            _cancellationTokenSource = null;
            _porosityCalculationTask = null;
            return Task.FromResult(false);
        }
    }
}
