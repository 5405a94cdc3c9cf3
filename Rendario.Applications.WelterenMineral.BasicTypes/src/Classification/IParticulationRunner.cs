/*
 * Declares the particle-finding step. It is an asynchronous run over a measurement data source for
 * one tileset, using a backscatter threshold and porosity settings. Saving particles to a data
 * directory is a separate call, and cancellation has its own method.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Welteren.Report.Types;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface IParticulationRunner
    {
        Task<Particle[]> Run(IMeasurementDataSource measurementDataSource, System.Guid tilesetGuid, double bseThresdhold, PorositySettings porosityThreshold, IProgressDisplay progressDisplay);
        void SaveParticlesToDatabase(string datadirectory, System.Guid tilesetGuid, IEnumerable<Particle> newParticles, IProgressDisplay progressDisplay);
        Task CancelParticleGenerationTask();
    }
}
