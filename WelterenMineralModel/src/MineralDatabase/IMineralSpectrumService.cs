/*
 * Declares a lookup that returns a MineralReferenceSpectrum for a mineral, read through an
 * IMreDbContext under a SystemConfiguration.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.MineralDatabase
{
    public interface IMineralSpectrumService
    {
        MineralReferenceSpectrum GetSpectrumForMineral(IMreDbContext context, SystemConfiguration config, Mineral mineral);
    }
}
