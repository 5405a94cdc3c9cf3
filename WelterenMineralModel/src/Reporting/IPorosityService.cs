using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Welteren.Report.Types;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Finds the pores of particles in the BSE image of a measurement and stores them.
    /// </summary>
    public interface IPorosityService
    {
        IReadOnlyCollection<ParticleFragmentPorosity> FindPorosityInParticles(IMeasurementDataSource measurementDataSource, ICollection<Particle> particles, PorositySettings porosityThreshold);

        void SaveToDb(string dataDirectory, IEnumerable<ParticleFragmentPorosity> porosityFragments);
    }
}
