/*
 * A named layer action list: layers are added or removed through it, and ForceUpdate requests an
 * update.
 */
using Maps.Plugins.Interfaces.Logging;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerActionList
    {
        string DisplayName { get; }
        void AddLayer(ILayer layer);
        void RemoveLayer(ILayer layer);
        void ForceUpdate();
    }
}
