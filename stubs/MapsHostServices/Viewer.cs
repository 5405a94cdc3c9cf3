// Stand-in for the Maps host's viewer and image data: positions of layers on the stage, picking the tiles of the
// tile layers under a position (topmost layer first), centring (remembered), and the tile images as files in the
// tile layer's folder (Tile_RRR_CCC.tif).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Host.Services
{
    public class ViewerService : IViewerService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private readonly LayersManagerService layersManagerService;

        public ViewerService(LayersManagerService layersManagerService)
        {
            this.layersManagerService = layersManagerService;
        }

        /// <summary>The layers the viewer was last asked to centre on.</summary>
        public List<IVisibleLayer> CenteredOn { get; } = new List<IVisibleLayer>();

        public bool ViewerIsInitialized => true;
        public event EventHandler<EventArgs<bool>> ViewerIsInitializedChanged;
        public bool ContainsPartly(FovRectangle fovRect) => throw NotHere();
        public bool ContainsFully(FovRectangle fovRect) => throw NotHere();
        public void CenterOn(IEnumerable<IVisibleLayer> visibleLayers) { CenteredOn.Clear(); CenteredOn.AddRange(visibleLayers); }
        public void CenterOn(IVisibleLayer layer) => CenterOn(new[] { layer });
        public void CenterOn(FovRectangle fov, IVisibleLayer layer) => throw NotHere();
        public void CenterOnAllData() => throw NotHere();
        public void CenterOn(FovRectangle fovRect) => throw NotHere();
        public void CenterAndZoomOn(FovRectangle fovRect) => throw NotHere();
        public FovRectangle GetRelativeFov(FovRectangle fov, IVisibleLayer visibleLayer) => throw NotHere();
        public FovRectangle GetEncapsulatingFov(IVisibleLayer visibleLayer) => throw NotHere();
        public FovRectangle GetEncapsulatingFov(IEnumerable<IVisibleLayer> visibleLayers) => throw NotHere();

        /// <summary>An annotation's centre, or a tile layer's centre.</summary>
        public ViewerPosition GetViewerPos(IVisibleLayer visibleLayer)
        {
            switch (visibleLayer)
            {
                case AnnotationLayer annotation:
                    return new ViewerPosition(annotation.Position.X?.Meters ?? 0, annotation.Position.Y?.Meters ?? 0);
                case TileLayer tiles:
                    return new ViewerPosition(tiles.OriginX + tiles.Columns * tiles.TileWidth / 2, tiles.OriginY + tiles.Rows * tiles.TileHeight / 2);
                default:
                    throw NotHere();
            }
        }

        public ViewerPosition GetViewerPos(IVisibleLayer visibleLayer, Length x, Length y) => throw NotHere();
        public Position GetLayerPosFromViewer(IVisibleLayer visibleLayer, ViewerPosition viewerPos) => throw NotHere();

        public ViewerPickResults Pick(ViewerPosition pickPos)
        {
            var results = new ViewerPickResults();
            foreach (var tiles in layersManagerService.GetAllLayers().OfType<TileLayer>().Reverse())
            {
                var x = (pickPos.X - tiles.OriginX) / tiles.TileWidth;
                var y = (pickPos.Y - tiles.OriginY) / tiles.TileHeight;
                var column = (int)Math.Floor(x);
                var row = (int)Math.Floor(y);
                if (row < 0 || column < 0 || row >= tiles.Rows || column >= tiles.Columns)
                {
                    continue;
                }

                var picked = new ViewerPickLayer(tiles);
                picked.Tiles.Add(new ViewerPickTile(row, column, x - column, y - row));
                results.Layers.Add(picked);
            }

            return results;
        }

        public FovRectangle ActualFieldOfView { get => throw NotHere(); }
        public Angle ViewerRotation { get => throw NotHere(); }
        public EventHandler ViewerRotationChanged { get => throw NotHere(); set => throw NotHere(); }
        public void RotateViewer(float angle) => throw NotHere();
        public void SetFovState(FovState state) => throw NotHere();
        public FovState GetFovState() => throw NotHere();
        public void SetFovLabel(string label, Color? labelColor, Color? backgroundColor) => throw NotHere();
        public void ClearFovLabel() => throw NotHere();
        public event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;
        public void RotateViewerAt(double angle, System.Windows.Point location) => throw NotHere();
        public Bitmap GetImageFromFov(FovRectangle fov, Length pixelSize) => throw NotHere();
        public EventHandler<EventArgs<FovRectangle>> CurrentFovChanged { get => throw NotHere(); set => throw NotHere(); }
    }

    public class ImageDataService : IImageDataService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private readonly LayersManagerService layersManagerService;
        private readonly IConfigurationProvider configurationProvider;

        public ImageDataService(LayersManagerService layersManagerService, IConfigurationProvider configurationProvider)
        {
            this.layersManagerService = layersManagerService;
            this.configurationProvider = configurationProvider;
        }

        /// <summary>Where the tile's image file lies (it need not exist).</summary>
        public string GetTilePath(Guid tileLayerGuid, int row, int column)
        {
            var layer = (ITileLayer)layersManagerService.FindLayer(tileLayerGuid);
            return Path.Combine(configurationProvider.GetTileLayerDataFolder(layer), GetTileFilename(row, column, 0, 0, 0, ".tif"));
        }

        public void TileStarted(Guid tileLayerGuid, int row, int column) => throw NotHere();
        public void TileFinished(Guid tileLayerGuid, int row, int column) => throw NotHere();
        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeframe, string pluginInfo, bool keepSource, double? acquisitionProgress = null) => throw NotHere();
        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, double? acquisitionProgress = null) => throw NotHere();
        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeframe, string pluginInfo, bool keepSource, Rectangle subRect, double? acquisitionProgress = null) => throw NotHere();
        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, Rectangle subRect, double? acquisitionProgress = null) => throw NotHere();
        public bool HasTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame) => File.Exists(GetTilePath(tileLayerGuid, row, column));
        public bool HasTileImage(ITile tile, int plane, int channel, int timeFrame) => throw NotHere();
        public BitmapSource GetTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame) => throw NotHere();
        public Stream GetTileImageStream(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame) => GetTileImageStream(tileLayerGuid, row, column);

        /// <summary>The tile's image, or null when it has none.</summary>
        public Stream GetTileImageStream(Guid tileLayerGuid, int row, int column)
        {
            var path = GetTilePath(tileLayerGuid, row, column);
            return File.Exists(path) ? File.OpenRead(path) : null;
        }

        public void AddRawImage(string fullRawImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, bool keepSource) => throw NotHere();
        public void AddNavigationImageToProject(string fullImagePath, string displayName) => throw NotHere();
        public void AddNavigationImageToProject(string fullImagePath, string displayName, Position position, Length horizontalFieldWidth, Length verticalFieldWidth) => throw NotHere();
        public void SaveNavigationImageAlignment(ILayer navLayer) => throw NotHere();
        public void ClearNavigationImageAlignment() => throw NotHere();
        public bool NavigationImageAlignmentExists() => throw NotHere();
        public FovRectangle AddSnapshotToProject(string fullImagePath, string prefixSnapshotLayerName, Position stagePosition, Length hfw, Angle? rotation = null, bool addAsBackground = false) => throw NotHere();
        public FovRectangle AddSnapshotToProject(string fullImagePath, ImageGroupDescriptor groupDescriptor, Position stagePosition, Length hfw, Angle? rotation = null, bool addAsBackground = false) => throw NotHere();
        public void AddPreviewTileToProject(string fullImagePath, ITileLayer tileLayer, Position stagePosition, Length hfw, Angle? rotation = null) => throw NotHere();
        public event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionFinished;
        public event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionAcquired;
        public ImagePyramid GetPyramidForLayer(Guid layerGuid) => throw NotHere();
        public ImagePyramid CreateSingleChannelPyramid(IImageLayer sourceLayer, int channel, int zPlane, int timeFrame, PerseusBitmapCache tileImageProviderCache) => throw NotHere();
        public void DrawPyramidToFile(Guid layerGuid, string fileName, Size? desiredSize = null, ImageFormat desiredFormat = null) => throw NotHere();
        public BitmapSource DrawPyramidToImage(Guid layerGuid, int maxWidth) => throw NotHere();
        public string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string extension) => $"Tile_{row:000}_{column:000}{extension}";
        public string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string pluginInfo, string extension) => throw NotHere();
        public void SplitTileFilename(string filename, out string rawFilename, out string pluginInfo, out string extension) => throw NotHere();
        public string GetImagePath(Guid imageLayerGuid) => throw NotHere();
        public string GetTileFilePath(Guid tileLayerGuid, int row, int col, int channel) => throw NotHere();
    }
}
