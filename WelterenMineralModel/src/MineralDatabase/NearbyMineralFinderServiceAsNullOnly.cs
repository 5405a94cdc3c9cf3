/*
 * Implements the nearby-mineral lookup so that it never finds a match. Every FindClosestMineralTo
 * call reports an infinite chemistry error and returns null. LoadMineralsForConfiguration returns
 * null, and both methods ignore their context and configuration.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.MineralDatabase
{
    public class NearbyMineralFinderServiceAsNullOnly: INearbyMineralFinderService
    {
        public ReferenceMineralAndSpectrum FindClosestMineralTo(IMreDbContext context, Mineral mineral, ISemConfiguration configuration, out double mineralChemistryError)
        {
            mineralChemistryError = double.PositiveInfinity;
            return null;
        }

        public ISpectraForConfiguration LoadMineralsForConfiguration(IMreDbContext context, ISemConfiguration configuration)
        {
            return null;
        }
    }
}
