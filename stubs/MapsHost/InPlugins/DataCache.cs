// Stand-in for the host library Maps.Plugins.Services.Layers.DataCache: per-layer plug-in parameters, kept for the
// session per plug-in GUID and layer GUID (the host also stores them with the project; that is not done here).
// Compiled into the Plugins assembly (see stubs/MapsHost/MapsHost.csproj).
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    public interface ILayerDataCache<T> where T : class
    {
        /// <summary>The layer's parameters, or null when none are attached.</summary>
        T GetParameters(ILayer layer);

        /// <summary>The layer's parameters, attaching new ones when none are.</summary>
        T GetOrCreateParameters(ILayer layer);
    }

    public abstract class LayerDataCache<T> : ILayerDataCache<T> where T : class, new()
    {
        private static readonly Dictionary<(Guid, Guid), T> Store = new Dictionary<(Guid, Guid), T>();

        protected LayerDataCache(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        protected abstract bool CanHold(ILayer layer);

        public T GetParameters(ILayer layer)
        {
            return CanHold(layer) && Store.TryGetValue((PluginGuid, layer.Guid), out var parameters) ? parameters : null;
        }

        public T GetOrCreateParameters(ILayer layer)
        {
            if (!CanHold(layer))
            {
                return null;
            }

            if (!Store.TryGetValue((PluginGuid, layer.Guid), out var parameters))
            {
                parameters = new T();
                Store.Add((PluginGuid, layer.Guid), parameters);
            }

            return parameters;
        }

        /// <summary>Attaches parameters the host restores from the project to the layer.</summary>
        public void SetParameters(ILayer layer, T parameters)
        {
            if (CanHold(layer))
            {
                Store[(PluginGuid, layer.Guid)] = parameters;
            }
        }
    }

    public class AnnotationLayerDataCache<T> : LayerDataCache<T> where T : class, new()
    {
        public AnnotationLayerDataCache(Guid pluginGuid) : base(pluginGuid)
        {
        }

        protected override bool CanHold(ILayer layer) => layer is IAnnotationLayer;
    }

    public class ImageLayerDataCache<T> : LayerDataCache<T> where T : class, new()
    {
        public ImageLayerDataCache(Guid pluginGuid) : base(pluginGuid)
        {
        }

        protected override bool CanHold(ILayer layer) => layer is IImageLayer;
    }

    public class GroupLayerDataCache<T> : LayerDataCache<T> where T : class, new()
    {
        public GroupLayerDataCache(Guid pluginGuid) : base(pluginGuid)
        {
        }

        protected override bool CanHold(ILayer layer) => layer is ILayerGroup;
    }
}
