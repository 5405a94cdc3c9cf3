/*
 * Exposes four mineral services as properties of one object, so code that holds an IMineralService
 * reaches each service through it.
 */
namespace Rendario.Applications.WelterenMineral.Database
{
    using WelterenMineralModel.MineralDatabase;
    using Rendario.Applications.WelterenMineral.Database;

    public interface IMineralService
    {
        INearbyMineralFinderService NearbyFinderService { get; }
        IMineralCalculationService MineralCalculationService { get; }
        IMineralSpectrumService MineralSpectrumService { get; }
        IElementSpectraService ElementSpectraService { get; }
    }
}
