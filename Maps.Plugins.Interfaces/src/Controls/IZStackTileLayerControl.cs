/*
 * Declares a z-stack tile-layer control that reports through CanServe which tile layers it can
 * handle.
 */
namespace Maps.Plugins.Interfaces.Controls
{
    public interface IZStackTileLayerControl : IControl, IPluginDescriptor, ILayerEditHeader
    {
        bool CanServe(ITileLayer item);
    }
}
