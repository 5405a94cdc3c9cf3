/*
 * Declares a visualization edit control that reports through CanServe which visible layers it can
 * handle.
 */
namespace Maps.Plugins.Interfaces.Controls
{
    public interface IVisibleLayerVisualizationEditControl : IControl, IPluginDescriptor, ILayerEditHeader
    {
        bool CanServe(IVisibleLayer item);
    }
}
