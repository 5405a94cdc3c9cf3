/*
 * Runs particulation and then grain segmentation for one measurement, using three services. The
 * database-driven overload reads the BSE background threshold from the first tile set in a
 * read-only context and passes it to the threshold overload. That overload computes particles with
 * porosity disabled, saves them under the measurement's data folder, creates a grain builder for
 * the measurement's Guid and mineral database, and segments grains. Each asynchronous step is
 * waited on before the next one starts, so the whole chain runs in order on the calling thread.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using CommonServiceLocator;
using Welteren.Report.Types;

namespace WelterenAppLib
{
    public class ForcedParticulateAndGrainFuser
    {
        private readonly IParticulationRunner _particulationRunner;
        private readonly IGrainBuilderFactory _grainBuilderFactory;
        private readonly IGrainSegmentationRunner _grainSegmentationRunner;

        /// <summary>
        /// Resolves all three services from the global ServiceLocator, so a locator must be
        /// configured before this constructor is used; the other constructor takes the services
        /// directly.
        /// </summary>
        public ForcedParticulateAndGrainFuser() :
            this(ServiceLocator.Current.GetInstance<IParticulationRunner>(),
                 ServiceLocator.Current.GetInstance<IGrainBuilderFactory>(),
                 ServiceLocator.Current.GetInstance<IGrainSegmentationRunner>())
        {
        }

        public ForcedParticulateAndGrainFuser(IParticulationRunner particulationRunner,
                                              IGrainBuilderFactory grainBuilderFactory,
                                              IGrainSegmentationRunner grainSegmentationRunner)
        {
            _particulationRunner = particulationRunner;
            _grainBuilderFactory = grainBuilderFactory;
            _grainSegmentationRunner = grainSegmentationRunner;
        }

        /// <summary>
        /// Returns false without processing when there is no tile set or its BackgroundBseThreshold
        /// is unset. Only the first tile set returned is consulted, and the read-only context is
        /// disposed before processing begins. On success the grain list is discarded and only true
        /// is returned.
        /// </summary>
        public bool Run(IXRayDbContextFactory contextFactory, IMeasurementDataSource measurementDataSource,
                        IMineralDatabase mineralDatabase, IProgressDisplay progressDisplay)
        {
            double bseBackgroundThreshold;
            using (var db = contextFactory.Connect(DbConnectMode.ReadOnly))
            {
                var tileSet = db.TileSets.FirstOrDefault();
                if (tileSet == null)
                    return false;

                if (tileSet.BackgroundBseThreshold.HasValue)
                    bseBackgroundThreshold = tileSet.BackgroundBseThreshold.Value;
                else
                    return false;
            }

            Run(measurementDataSource, bseBackgroundThreshold, mineralDatabase, progressDisplay);
            return true;
        }

        /// <summary>
        /// Blocks on each task, first through Result and then through Wait, so a failure inside a
        /// step surfaces here as an AggregateException. Particles are saved to the database before
        /// the grain builder is created and segmentation runs.
        /// </summary>
        public List<Grain> Run(IMeasurementDataSource measurementDataSource, double bseBackgroundThreshold,
                               IMineralDatabase mineralDatabase, IProgressDisplay progressDisplay)
        {
            var particles = _particulationRunner.Run(measurementDataSource, measurementDataSource.Guid(),
                                     bseBackgroundThreshold, PorositySettings.Disabled, progressDisplay).Result;
            _particulationRunner.SaveParticlesToDatabase(measurementDataSource.DataFolder, measurementDataSource.Guid(), particles, progressDisplay);
            var grainBuilder = _grainBuilderFactory.Create(measurementDataSource.Guid(), mineralDatabase);

            var grainsTask = _grainSegmentationRunner.Run(mineralDatabase, measurementDataSource, grainBuilder, progressDisplay);
            grainsTask.Wait();
            return grainsTask.Result;
        }
    }
}
