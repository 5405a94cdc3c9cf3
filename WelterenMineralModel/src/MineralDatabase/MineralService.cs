/*
 * Creates the element spectra and calculation services itself, takes the nearby-mineral finder
 * from the caller, and builds the spectrum service from all three so they share instances.
 */
namespace WelterenMineralModel.MineralDatabase
{
    using System;

    using Rendario.Applications.WelterenMineral.Database;

    public sealed class MineralService : IMineralService, IDisposable
    {
        public MineralService(INearbyMineralFinderService nearbyMineralFinderService)
        {
            ElementSpectraService = new ElementSpectraService();
            MineralCalculationService = new MineralCalculationService();
            NearbyFinderService = nearbyMineralFinderService;
            MineralSpectrumService = new MineralSpectrumService(MineralCalculationService, ElementSpectraService, NearbyFinderService);
        }

        public INearbyMineralFinderService NearbyFinderService { get; }
        public IMineralCalculationService MineralCalculationService { get; private set; }
        public IMineralSpectrumService MineralSpectrumService { get; }
        public IElementSpectraService ElementSpectraService { get; }

        /// <summary>
        /// Only clears the calculation-service property; nothing is disposed, and a second call has
        /// no further effect.
        /// </summary>
        public void Dispose()
        {
            if (MineralCalculationService != null)
            {
                MineralCalculationService = null;
            }
        }
    }
}
