/*
 * Declares a tile-layer edit control that reports through CanServe which tile layers it can
 * handle.
 */
namespace Maps.Plugins.Interfaces.Controls
{
    public interface ITileLayerMainEditControl : IControl, IPluginDescriptor, ILayerEditIconHeader, ILayerEditHeader
    {
        bool CanServe(ITileLayer item);
    }
}
