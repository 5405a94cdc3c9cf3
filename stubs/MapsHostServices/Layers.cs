// Stand-in for the Maps host's layer tree (ILayersManagerService and the layers it holds): groups, annotation,
// image and tile layers kept in memory with their parents; the plug-ins' annotation managers are asked as the host
// asks them, and LayerAdded/LayerRemoved are raised as the host raises them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Maps.Common.Definitions.DataStructures;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Host.Services
{
    public class Layer : ILayer, ILayerPluginInfo, IVisibleLayer, INotifyPropertyChanged
    {
        private string displayName;
        private bool visible = true;

        public Guid Guid { get; } = Guid.NewGuid();
        public Guid PluginGuid { get; set; }
        public bool HiddenInTreeview { get; set; }

        public string DisplayName
        {
            get => displayName;
            set { displayName = value; OnPropertyChanged(nameof(DisplayName)); }
        }

        public bool Visible
        {
            get => visible;
            set { visible = value; OnPropertyChanged(nameof(Visible)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public override string ToString() => GetType().Name + " '" + DisplayName + "'";
    }

    public class LayerGroup : Layer, ILayerGroup
    {
    }

    public class ImageLayer : Layer, IImageLayer
    {
        public string SourceImagePath { get; set; }
    }

    public class AnnotationLayer : Layer, IAnnotationLayer
    {
        private Color color;

        public Color Color
        {
            get => color;
            set { color = value; OnPropertyChanged(nameof(Color)); }
        }

        public Position Position { get; set; }
        public Angle Rotation { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public Rendario.Applications.SAL.Position StagePosition => Position.ToSal();
    }

    /// <summary>A grid of Rows x Columns tiles; tile (0,0) has its top-left corner at (OriginX, OriginY), in stage metres.</summary>
    public class TileLayer : Layer, ITileLayer
    {
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double TileWidth { get; set; }
        public double TileHeight { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
    }

    public class LayersManagerService : ILayersManagerService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private readonly List<Layer> layers = new List<Layer>();
        private readonly Dictionary<Guid, ILayerGroup> parents = new Dictionary<Guid, ILayerGroup>();

        private T Add<T>(T layer, ILayerGroup parent) where T : Layer
        {
            layers.Add(layer);
            if (parent != null)
            {
                parents[layer.Guid] = parent;
            }

            LayerAdded?.Invoke(this, new LayerEventArgs(layer));
            return layer;
        }

        /// <summary>The host's side of an acquisition: a new tile layer.</summary>
        public TileLayer AddTileLayer(string name, ILayerGroup parent, double originX, double originY, double tileWidth, double tileHeight, int rows, int columns)
        {
            return Add(new TileLayer { DisplayName = name, OriginX = originX, OriginY = originY, TileWidth = tileWidth, TileHeight = tileHeight, Rows = rows, Columns = columns }, parent);
        }

        /// <summary>The host's side of an image import: a new image layer.</summary>
        public ImageLayer AddImageLayer(string name, string sourceImagePath, ILayerGroup parent = null)
        {
            return Add(new ImageLayer { DisplayName = name, SourceImagePath = sourceImagePath }, parent);
        }

        /// <summary>The host's side of a data import: a new annotation layer owned by a plugin.</summary>
        public AnnotationLayer AddAnnotationLayer(string name, Guid pluginGuid, Position position, ILayerGroup parent = null)
        {
            return Add(new AnnotationLayer { DisplayName = name, PluginGuid = pluginGuid, Position = position }, parent);
        }

        public IReadOnlyList<ILayer> ChildrenOf(ILayerGroup group) => layers.Where(l => FindParent(l.Guid) == group).ToList();

        public void DeleteLayer(ILayer layer)
        {
            LayerBeingRemoved?.Invoke(this, new LayerEventArgs(layer));
            layers.Remove((Layer)layer);
            parents.Remove(layer.Guid);
            LayerRemoved?.Invoke(this, new LayerEventArgs(layer));
        }

        public void MoveLayer(ILayer layer, ILayerGroup targetLayerGroup, int? newLayerIndex = null) => throw NotHere();
        public void MoveLayerBack(ILayer layer) => throw NotHere();
        public void MoveLayerForward(ILayer layer) => throw NotHere();
        public ITileLayer CreateNewTileLayer(TileLayerCreationParameters parameters) => throw NotHere();
        public ITileLayer CopyTileLayer(string name, ILayerGroup targetLayerGroup, Position position, ITileLayer tileLayerToCopy, Guid? newPluginGuid = null) => throw NotHere();

        public ILayerGroup CreateLayerGroup(string name, ILayerGroup targetLayerGroup = null, bool hiddenInTreeview = false, LayerGroupCallback previewCreationCallback = null)
        {
            return Add(new LayerGroup { DisplayName = name, HiddenInTreeview = hiddenInTreeview }, targetLayerGroup);
        }

        /// <summary>The layer belongs to the manager's plugin; the manager may refuse it (then null is returned).</summary>
        public IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup targetLayerGroup, Position position, Angle layerRotation, Length width, Length height, IAnnotationManager annotationManager, bool hiddenInTreeview = false, bool expandParent = true, bool withCenterCrosshairs = false, bool checkDisplayName = true)
        {
            var layer = new AnnotationLayer
            {
                DisplayName = name, PluginGuid = annotationManager.PluginGuid, HiddenInTreeview = hiddenInTreeview,
                Position = position, Rotation = layerRotation, Width = width, Height = height
            };
            if (!annotationManager.OnCreateNewAnnotationLayer(layer))
            {
                return null;
            }

            return Add(layer, targetLayerGroup);
        }

        public IImageLayer CreateImagePyramidLayer(string layerName, ILayerGroup targetGroup, string sourceImagePath, Position position, Angle rotation, Length hfw, IImageLayerManager imageLayerManager, bool addAsBackground = false) => throw NotHere();

        public ILayer FindLayer(Guid layerGuid) => layers.FirstOrDefault(l => l.Guid == layerGuid);

        public ILayerGroup FindParent(Guid layerGuid) => parents.TryGetValue(layerGuid, out var parent) ? parent : null;

        public T FindNearestParentOfType<T>(Guid layerGuid)
        {
            for (var parent = FindParent(layerGuid); parent != null; parent = FindParent(parent.Guid))
            {
                if (parent is T found)
                {
                    return found;
                }
            }

            return default(T);
        }

        public bool IsLayerInHiddenGroupLayer(ILayer layer) => throw NotHere();
        public IEnumerable<ILayerGroup> GetRootLayerGroups() => layers.OfType<ILayerGroup>().Where(g => FindParent(g.Guid) == null).ToList();
        public IEnumerable<ILayer> GetAllLayers() => layers.ToList();
        public string VerifyLayerDisplayName(ILayer layer, string displayName) => throw NotHere();
        public string GetTilesLocation(ITileLayer tileLayer) => throw NotHere();
        public Guid? CreatePyramidImageFrom(string imageLayerPath, IImageLayer inputImageLayer, Maps.Plugins.Interfaces.Services.DataImportService.IProgressTracker tracker, System.Threading.CancellationToken cancellationToken, out string errorMessage) => throw NotHere();
        public System.Threading.Tasks.Task<DataSize> EstimatePyramidDataSize(ITileLayer layer, System.Threading.CancellationToken cancellationToken) => throw NotHere();
        public System.Threading.Tasks.Task<DataSize> EstimateLayerCoreDataSize(ITileLayer layer, System.Threading.CancellationToken cancellationToken) => throw NotHere();
        public ITileLayerManager GetTileLayerManager(ITileLayer tileLayer) => throw NotHere();
        public ITileLayer CreateSubTiles(ITileLayer currentTileLayer, ITile selectedTile, uint numberSubtiles, ILayerGroup targetGroup, ITileLayerManager tileLayerManager) => throw NotHere();
        public void DeleteChannel(Guid layerGuid, Guid channelGuid) => throw NotHere();
        public event EventHandler<LayerEventArgs> LayerBeingRemoved;
        public event EventHandler<LayerEventArgs> LayerRemoved;
        public event EventHandler<LayerEventArgs> LayerAdded;
        public event EventHandler<LayerEventArgs> LayerMoved;
        public event EventHandler<TileLayerEventArgs> TileLayerReset;
        public event EventHandler<TileLayerPlaneEventArgs> TileLayerPlaneReset;
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        public event EventHandler<TileLayerChangeEventArgs> TileLayerPropertyChanged;
        public event EventHandler<TileLayerEventArgs> TileLayerAcquiredChanged;
        public event EventHandler<TileLayerEventArgs> TilesQueuedStateInvalidated;
        public event EventHandler CurrentLayerChanged;
    }
}
