/*
 * Segments one measurement's particles into grains by running a grain builder on a separate task,
 * then stores the bulk modal mineralogy it returns. Run reads the tile set's particles and builder
 * settings from the measurement database and hands them to RunWithParticles. RunWithParticles
 * reads the tile set, porosity density and stage coordinates, builds the property calculator and
 * starts the build. The running task and its cancellation source are kept in fields so CancelAsync
 * can stop the build and hand back the task; these fields hold only the latest run.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.Measurements;
using Welteren.Database;

namespace WelterenMineralModel.Reporting
{
    public class GrainSegmentationRunner : IGrainSegmentationRunner
    {
        private Task _task;
        private CancellationTokenSource _cancellationTokenSource;
        private readonly IXRayDbContextFactoryFactory _xrayDbFactoryFactory;
        private readonly IPropertyCalculatorFactory _propertyCalculatorFactory;
        private readonly ILiberationAreaCalculationService _liberationAreaCalculationService;
        private readonly ILiberationPerimeterCalculationService _liberationPerimeterCalculationService;
        private readonly IESDCalculationService _esdCalculationService;
        private readonly IGrainBuilderFactory _grainBuilderFactory;

        public GrainSegmentationRunner(IXRayDbContextFactoryFactory xrayDbFactoryFactory, IPropertyCalculatorFactory propertyCalculatorFactory, ILiberationAreaCalculationService liberationAreaCalculationService, ILiberationPerimeterCalculationService liberationPerimeterCalculationService, IESDCalculationService esdCalculationService, IGrainBuilderFactory grainBuilderFactory)
        {
            _grainBuilderFactory = grainBuilderFactory;
            _xrayDbFactoryFactory = xrayDbFactoryFactory;
            _propertyCalculatorFactory = propertyCalculatorFactory;
            _liberationAreaCalculationService = liberationAreaCalculationService;
            _liberationPerimeterCalculationService = liberationPerimeterCalculationService;
            _esdCalculationService = esdCalculationService;
        }

        /// <summary>
        /// Returns an empty list without building when the measurement already has grains. It
        /// returns null when the build is cancelled, and otherwise an empty list once the
        /// mineralogy is saved. Any other exception from the build propagates after the context
        /// manager and grain source are disposed.
        /// </summary>
        public async Task<List<Grain>> RunWithParticles(Particle[] particles, IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource, IGrainBuilder grainBuilder, IProgressDisplay progressDisplay)
        {
            List<Grain> results = new List<Grain>();
            // Kept for CancelAsync, whose cancel reaches the grain builder through the progress
            // display's token, the one the builder watches.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource.Token.Register(progressDisplay.RequestCancel);
            var solidSolutions = new List<SolidSolution>();
            var dbFactory = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder, null);
            Dictionary<SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight> dictionaryBulkModeWeightAnalysis = null;
            using (var contextManager = new ReadWriteContextManager(dbFactory))
            using (var grainSource = new GrainSource(contextManager))
            {
                Guid tilesetId = measurementDataSource.Guid();

                IPropertyCalculator propertyCalculator;
                TileSet tileSet;
                Densitygcm3 porosityDensity;
                Rendario.Applications.WelterenMineral.BasicTypes.Classification.IPixelPereimeterStageCoordinateCalculator stageCoordinateCalculator;
                using (var dc = dbFactory.Connect(DbConnectMode.ReadWrite))
                {
                    // Any existing grain row stops the run, so segmentation only proceeds on a
                    // measurement with no grains.
                    if (dc.GetRowCount<Grain>() > 0)
                    {
                        return new List<Grain>();
                    }
                    solidSolutions = dc.SolidSolutionsList.ToList();

                    tileSet = dc.TileSets.Find(tilesetId);
                    // Takes the density of the first porosity entry in the sum spectrum metadata,
                    // or 0 when there is none.
                    porosityDensity = Densitygcm3.Create(dc.SumSpectrumMetadata
                        .Where(o => o.CompositionalRangeId == BusinessConstants.Porosity_CompositionalRangeId).FirstOrDefault()
                        ?.Density ?? 0);


                    stageCoordinateCalculator = new PixelPereimeterStageCoordinateCalculator(dc, tileSet.Id);
                }
                propertyCalculator = _propertyCalculatorFactory.Create(mineralDatabase, _liberationAreaCalculationService, _liberationPerimeterCalculationService, _esdCalculationService, stageCoordinateCalculator, tileSet.BsePixelSpacingMicrons);
                try
                {
                    // A missing background threshold on the tile set becomes 0.
                    var backgroundBseThreshold = tileSet.BackgroundBseThreshold ?? 0;
                    // The builder runs on its own task so this method can await it. Storing the
                    // task in _task lets CancelAsync return it.
                    var build = Task.Factory.StartNew(() => grainBuilder.CreateGrainsFromParticles(propertyCalculator, grainSource, mineralDatabase, progressDisplay, tilesetId, particles, backgroundBseThreshold, porosityDensity));
                    _task = build;
                    dictionaryBulkModeWeightAnalysis = await build;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled build surfaces from the await as OperationCanceledException. It
                    // resets the progress display to ready, and returning null skips the
                    // mineralogy save.
                    progressDisplay?.SetProgressState(ProgressStates.ReadyProgressState);
                    return null;
                }
                // Reached only after a completed build. It saves the volume weights per
                // compositional range that the builder returned for this tile set.
                contextManager.SaveBulkModalMineralogy(tileSet.Id, dictionaryBulkModeWeightAnalysis);

                return results;
            }
        }

        /// <summary>
        /// Builds grains from the particles stored in the measurement database. The builder is made
        /// again from the tile set's stitching, background threshold and pixel size.
        /// </summary>
        public Task<List<Grain>> Run(IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource, IGrainBuilder grainBuilder, IProgressDisplay progressDisplay)
        {
            Particle[] particles;
            // Opens a read-only connection, which is closed before the build starts.
            using (var dc = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder, null).Connect(DbConnectMode.ReadOnly))
            {
                var tileSet = dc.TileSets.Find(measurementDataSource.Guid());
                // Loads, without tracking, every particle of this tile set except the background
                // particle. Property data, mineral property and the fragments' mask and BSE data
                // are loaded eagerly with them.
                particles = dc.ParticlesWithBackground.AsNoTracking()
                    .Include(p => p.PropertyData)
                    .Include(p => p.ParticleMineralProperty)
                    .Include(p => p.ParticleFragments.Select(f => f.MaskData))
                    .Include(p => p.ParticleFragments.Select(f => f.BSEData))
                    .Where(p => p.Id != Particle.BackgroundParticleId && p.TilesetId == tileSet.Id)
                    .ToArray();
                // The grainBuilder argument is replaced here by one made from this tile set's
                // stitching, background threshold (0 when missing) and BSE pixel spacing.
                grainBuilder = _grainBuilderFactory.Create(tileSet.Id, dc.GetStitchInformation(tileSet), tileSet.BackgroundBseThreshold ?? 0,
                    MicronsPerPixel.Create(tileSet.BsePixelSpacingMicrons));
            }

            return RunWithParticles(particles, mineralDatabase, measurementDataSource, grainBuilder, progressDisplay);
        }

        /// <summary>
        /// Cancelling fires progressDisplay.RequestCancel through the registration made in
        /// RunWithParticles. It returns the stored build task so the caller can wait for the
        /// builder to stop. With no active source it returns a completed task, and both fields are
        /// cleared either way.
        /// </summary>
        public Task CancelAsync()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                var task = _task;
                _cancellationTokenSource = null;
                _task = null;
                return task;
            }

            _cancellationTokenSource = null;
            _task = null;
            return Task.FromResult(false);
        }
    }
}
