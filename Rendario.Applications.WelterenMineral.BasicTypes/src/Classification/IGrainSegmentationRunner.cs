/*
 * Declares an asynchronous grain segmentation run that either finds particles itself or starts
 * from given ones, and returns the grains found.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface IGrainSegmentationRunner
    {
        Task<List<Grain>> Run(IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource, IGrainBuilder grainBuilder, IProgressDisplay progressDisplay);
        /// <summary>
        /// The same on particles already found.
        /// </summary>
        Task<List<Grain>> RunWithParticles(Particle[] particles, IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource, IGrainBuilder grainBuilder, IProgressDisplay progressDisplay);
        /// <summary>
        /// Returns a Task, so callers can await the cancel request instead of only firing it.
        /// </summary>
        Task CancelAsync();
    }
}
