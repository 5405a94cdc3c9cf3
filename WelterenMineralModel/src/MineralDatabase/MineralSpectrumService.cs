/*
 * Supplies a reference spectrum for a mineral under a system configuration. It prefers the
 * spectrum stored on the mineral for that configuration and otherwise synthesises one from element
 * references and the closest known mineral.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;


namespace WelterenMineralModel.MineralDatabase
{
    public class MineralSpectrumService : IMineralSpectrumService
    {
        private readonly IMineralCalculationService _mineralCalculationService;
        private readonly IElementSpectraService _elementSpectraService;
        private readonly INearbyMineralFinderService _nearbyMineralService;

        public MineralSpectrumService(IMineralCalculationService mineralCalculationService, IElementSpectraService elementSpectraService, INearbyMineralFinderService nearbyMineralService)
        {
            _mineralCalculationService = mineralCalculationService;
            _elementSpectraService = elementSpectraService;
            _nearbyMineralService = nearbyMineralService;
        }
        
        /// <summary>
        /// When the mineral holds a spectrum for the configuration, it is returned without touching
        /// the context. Otherwise the element references for that configuration and the name of the
        /// closest mineral found by the finder go to the calculation service, which creates a
        /// synthetic spectrum.
        /// </summary>
        public MineralReferenceSpectrum GetSpectrumForMineral(IMreDbContext context, SystemConfiguration config, Mineral mineral)
        {
            if (mineral.TryGetSpectrum(config, out var mineralReferenceSpectrum))
            {
                return mineralReferenceSpectrum;
            }

            var referenceSpectrum = _elementSpectraService.ReferencesForSystemConfig(context, config);

            var nameOfClosestMineral = _nearbyMineralService.FindClosestMineralTo(context, mineral, config, out var distance);

            return _mineralCalculationService.CreateSyntheticSpectrumForMineral(config, referenceSpectrum, mineral, nameOfClosestMineral);
        }
    }
}
