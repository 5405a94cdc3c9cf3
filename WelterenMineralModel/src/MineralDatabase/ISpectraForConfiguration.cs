/*
 * Declares the mineral reference spectra held for one SEM configuration, keyed by Mineral, in the
 * form INearbyMineralFinderService.LoadMineralsForConfiguration returns.
 */
namespace WelterenMineralModel.MineralDatabase
{
    using System.Collections.Generic;

    using Rendario.Applications.WelterenMineral.BasicTypes;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models;

    public interface ISpectraForConfiguration
    {
        IReadOnlyDictionary<Mineral, MineralReferenceSpectrum> MineralWithSpectra { get; }

        ISemConfiguration Configuration { get; }
    }
}
