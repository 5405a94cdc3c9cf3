/*
 * Declares searches over the reference database: the closest reference mineral to a given one,
 * with its chemistry error also returned through an out parameter, and the mineral spectra loaded
 * for a configuration.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.MineralDatabase
{
    public interface INearbyMineralFinderService
    {
        ReferenceMineralAndSpectrum FindClosestMineralTo(IMreDbContext context, Mineral mineral, ISemConfiguration configuration, out double mineralChemistryError);

        ISpectraForConfiguration LoadMineralsForConfiguration(IMreDbContext context, ISemConfiguration configuration);
    }
}
