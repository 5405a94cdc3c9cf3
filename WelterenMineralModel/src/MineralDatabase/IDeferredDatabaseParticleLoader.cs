using static WelterenMineralModel.Reporting.ExcelExport.ParticleMorphologyDenormalisedSource;

namespace WelterenMineralModel.MineralDatabase
{
    /// <summary>
    /// Data loader for large scale morphology reports.
    /// </summary>
    public interface IDeferredDatabaseParticleLoader
    {
        /// <summary>
        /// Loads the particle information.
        /// </summary>
        ParticleReportArea[] LoadParticles();
    }
}
