/*
 * Creates merged tile layers and processes one tile's focus stack for a channel into an output
 * path.
 */
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IFocusStackProcessingService
    {
        ITileLayer CreateMergedLayer(ITileLayer tileLayer);
        void ProcessFocusStack(ITileLayer tileLayer, int channel, ITile tile, string outputPath);
    }
}
