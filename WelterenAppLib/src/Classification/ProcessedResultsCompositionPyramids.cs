/*
 * Reads the pyramid folders on disk into per-layer and per-mineral pyramid descriptions, then
 * serves point values, histograms, mineral statistics and drawing from them. Each call opens its
 * own raw access and disposes it afterwards. LoadData must finish first: until then both
 * dictionaries are empty, so point values read 0, drawing draws nothing and the BSE lookups throw.
 * The displayed layer is state shared across calls; RenderImage and RecacheLowResFallback set it
 * and ExportTile reuses it. The view and exports draw tiles of the finest level over a cached
 * whole-image bitmap built from the coarsest level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.RawAccess;

namespace WelterenAppLib.Classification
{
    /// <summary>
    /// The composition layers of a classified measurement, read back from the result pyramids the
    /// classification wrote into the processed folder: the texture layers (BSE, count rate,
    /// spectral match, custom properties), one pyramid per mineral and the element images.
    /// Texture layers are drawn as grey levels; the layer drawn is the one the display options
    /// name (BSE until one is named).
    /// </summary>
    public class ProcessedResultsCompositionPyramids : IProcessedResultsCompositionLayers
    {
        private readonly PyramidDataPaths _pyramidDataPaths;
        private readonly IEnumerable<SolidSolutionCompositionalRangeId> _compositionalRangeIds;
        private readonly IRawPyramidAccessFactory _rawPyramidAccessFactory;
        private readonly IPyramidInfoLoader _pyramidInfoLoader;
        /// <summary>
        /// LoadData replaces this as a whole rather than filling it in place; it is empty until
        /// then.
        /// </summary>
        private Dictionary<TextureLayer, IPyramidInfo> _texturePyramids = new Dictionary<TextureLayer, IPyramidInfo>();
        /// <summary>
        /// Holds only the ranges whose mineral pyramid folder existed when LoadData ran.
        /// </summary>
        private Dictionary<SolidSolutionCompositionalRangeId, IPyramidInfo> _mineralPyramids = new Dictionary<SolidSolutionCompositionalRangeId, IPyramidInfo>();
        /// <summary>
        /// Holds the last layer the display options named, so a call whose options name none keeps
        /// drawing the same layer.
        /// </summary>
        private TextureLayer _displayedLayer = TextureLayer.Bse;
        /// <summary>
        /// Owned here and disposed when a newer image replaces it; it holds the layer that was
        /// displayed when it was last rebuilt, at the coarsest level's size.
        /// </summary>
        private Bitmap _lowResFallback;

        public ProcessedResultsCompositionPyramids(PyramidDataPaths pyramidDataPaths, Size measurementSize,
            IEnumerable<SolidSolutionCompositionalRangeId> compositionalRangeIds,
            IRawPyramidAccessFactory rawPyramidAccessFactory, IPyramidInfoLoader pyramidInfoLoader)
        {
            _pyramidDataPaths = pyramidDataPaths;
            MeasurementSize = measurementSize;
            // The sequence is stored as passed and only enumerated when LoadData runs.
            _compositionalRangeIds = compositionalRangeIds;
            _rawPyramidAccessFactory = rawPyramidAccessFactory;
            _pyramidInfoLoader = pyramidInfoLoader;
        }

        /// <summary>
        /// Raised once the pyramids are loaded, and when the low resolution image is rebuilt.
        /// </summary>
        public event EventHandler DetailUpdated;

        public Size MeasurementSize { get; }

        public int NumPyramidLevels { get; private set; }

        public Task LoadData()
        {
            // Runs on the thread pool, so DetailUpdated is raised on that worker thread, not on
            // the caller's.
            return Task.Run(() =>
            {
                _texturePyramids = TextureLayersAvailable()
                    .ToDictionary(layer => layer, layer => _pyramidInfoLoader.LoadFromPath(_pyramidDataPaths.PathToTextureLayerPyramid(layer)));
                // A range with no folder is left out rather than failing the load.
                _mineralPyramids = _compositionalRangeIds
                    .Where(id => Directory.Exists(_pyramidDataPaths.PathToMineralPyramid(id.AsUniqueString())))
                    .ToDictionary(id => id, id => _pyramidInfoLoader.LoadFromPath(_pyramidDataPaths.PathToMineralPyramid(id.AsUniqueString())));
                // The level count comes from the BSE pyramid alone; without a BSE layer it is 0.
                NumPyramidLevels = _texturePyramids.TryGetValue(TextureLayer.Bse, out var bse) ? bse.Levels : 0;
                DetailUpdated?.Invoke(this, EventArgs.Empty);
            });
        }

        public IEnumerable<TextureLayer> TextureLayersAvailable()
        {
            // Layers are listed from the texture pyramid folders on disk, not from the loaded
            // dictionary, so this works before LoadData.
            return _pyramidDataPaths.TexturePyramidsOnDisk().Select(TextureLayer.GetOrCreate);
        }

        public IEnumerable<int> BaseLayerElementImagesAvailable()
        {
            // Atomic numbers 1 to 92 are checked in turn, and only those with an element pyramid
            // folder are returned.
            return Enumerable.Range(1, 92).Where(z => Directory.Exists(_pyramidDataPaths.PathToElementPyramid(z)));
        }

        /// <summary>
        /// The layer's grey level at the point (0 where the layer has none).
        /// </summary>
        public float GetTexturalValueAtPoint(TextureLayer layer, Point coordinate)
        {
            // A layer that is not loaded, which includes every layer before LoadData, gives 0
            // rather than an error.
            if (!_texturePyramids.TryGetValue(layer, out var pyramidInfo))
            {
                return 0;
            }

            // A fresh access is opened for each call and disposed once the single value is read.
            using (var access = _rawPyramidAccessFactory.Create(pyramidInfo))
            {
                return access.GetValueAtPoint(coordinate);
            }
        }

        public Dictionary<TextureLayer, byte> GetTexturalValuesAtPoint(Point coordinate)
        {
            // One entry per loaded layer, each read through its own access that is opened and then
            // disposed in turn; the result is empty before LoadData.
            return _texturePyramids.ToDictionary(p => p.Key, p =>
            {
                using (var access = _rawPyramidAccessFactory.Create(p.Value))
                {
                    return access.GetValueAtPoint(coordinate);
                }
            });
        }

        public Histogram8Bit GetBseHistogram(IImageRegion region)
        {
            // The indexer is used here, so this throws KeyNotFoundException when no BSE pyramid
            // was loaded.
            using (var access = _rawPyramidAccessFactory.Create(_texturePyramids[TextureLayer.Bse]))
            {
                return access.GetHistogram(region);
            }
        }

        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(
            Rectangle coordinate, int pyramidDetailLevelReduction, IProgressDisplay progressDisplay, CancellationToken cancellationToken)
        {
            // One access is opened per loaded mineral pyramid, and the finally block disposes them
            // all whether the calculation returns, throws or is cancelled.
            var minerals = _mineralPyramids.ToDictionary(p => p.Key, p => _rawPyramidAccessFactory.Create(p.Value));
            try
            {
                // Like GetBseHistogram, this needs a loaded BSE pyramid. Its using block disposes
                // the BSE access apart from the mineral ones.
                using (var bse = _rawPyramidAccessFactory.Create(_texturePyramids[TextureLayer.Bse]))
                {
                    return new ImageStatisticsCalculator(minerals, bse)
                        .GetStatisticsForRegion(coordinate, pyramidDetailLevelReduction, progressDisplay, cancellationToken);
                }
            }
            finally
            {
                foreach (var access in minerals.Values)
                {
                    access.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws the displayed layer's source area into the destination area: the low resolution
        /// image first (when one is cached), then the full resolution tiles over it.
        /// </summary>
        public void RenderImage(RenderParams renderParams, DisplayOptions displayOptions)
        {
            // A layer named in the options replaces the remembered one; null options or a null
            // texture part keep the previous layer.
            _displayedLayer = displayOptions?.TextureDisplayOptions?.TextureLayer ?? _displayedLayer;
            if (_lowResFallback != null)
            {
                // The cached image is smaller than the measurement by one factor, so source
                // coordinates are scaled into it. With a 1000-pixel-wide image over an 8000-pixel
                // measurement the scale is 0.125, and a source of (800, 400, 1600, 1200) reads
                // (100, 50, 200, 150) of the cached image.
                var scale = (float)_lowResFallback.Width / MeasurementSize.Width;
                var source = renderParams.SourceArea;
                renderParams.Graphics.DrawImage(_lowResFallback, renderParams.DestinationArea,
                    new RectangleF(source.X * scale, source.Y * scale, source.Width * scale, source.Height * scale), GraphicsUnit.Pixel);
            }

            // Full resolution tiles are drawn last so they cover the coarser cached image wherever
            // tiles exist; where a tile is missing the cached image still shows.
            DrawRegion(renderParams.Graphics, renderParams.SourceArea, renderParams.DestinationArea, _displayedLayer);
        }

        /// <summary>
        /// Draws the expected size of the measurement from startPoint, at the source tile's scale,
        /// onto a destination tile filled with the background first.
        /// </summary>
        public void ExportTile(Graphics gfx, Point startPoint, Size expectedSize, Size srcTileImageSize, Size destTileImageSize, Brush backgroundBrush)
        {
            // The whole destination tile is filled, so any part the measurement does not reach
            // keeps the background.
            gfx.FillRectangle(backgroundBrush, new Rectangle(Point.Empty, destTileImageSize));
            // Ratio of destination to source tile pixels: a 512-pixel source tile exported to 256
            // gives 0.5, so an expected size of 512 by 300 is drawn into 256 by 150.
            var scaleX = (double)destTileImageSize.Width / srcTileImageSize.Width;
            var scaleY = (double)destTileImageSize.Height / srcTileImageSize.Height;
            // Draws whichever layer RenderImage or RecacheLowResFallback last set.
            DrawRegion(gfx, new Rectangle(startPoint, expectedSize),
                new Rectangle(0, 0, (int)Math.Round(expectedSize.Width * scaleX), (int)Math.Round(expectedSize.Height * scaleY)), _displayedLayer);
        }

        /// <summary>
        /// Rebuilds the whole image of the displayed layer from the pyramid's coarsest level.
        /// </summary>
        public void RecacheLowResFallback(DisplayOptions displayOptions)
        {
            _displayedLayer = displayOptions?.TextureDisplayOptions?.TextureLayer ?? _displayedLayer;
            // With no pyramid for the layer, the existing cached image is kept and no event is
            // raised.
            if (!_texturePyramids.TryGetValue(_displayedLayer, out var pyramidInfo))
            {
                return;
            }

            // Level 0 is drawn, and each level above it doubles the size, so the factor is 2 to
            // the power Levels-1. With 4 levels and an 8000 by 6000 measurement, the image is 1000
            // by 750.
            var scale = 1 << (pyramidInfo.Levels - 1);
            // Each side is clamped to at least 1 pixel, since a bitmap cannot have a zero
            // dimension.
            var size = new Size(Math.Max(1, MeasurementSize.Width / scale), Math.Max(1, MeasurementSize.Height / scale));
            var fallback = new Bitmap(size.Width, size.Height);
            using (var graphics = Graphics.FromImage(fallback))
            using (var access = _rawPyramidAccessFactory.Create(pyramidInfo))
            {
                // Source and destination are the same rectangle, so tiles are copied 1:1 in level
                // 0 pixels.
                DrawTiles(graphics, access, pyramidInfo, 0, new Rectangle(Point.Empty, size), new Rectangle(Point.Empty, size));
            }

            // The new image is fully drawn before the old one is disposed and replaced.
            _lowResFallback?.Dispose();
            _lowResFallback = fallback;
            // Listeners redraw, and RenderImage then draws the new cached image underneath.
            DetailUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void DrawRegion(Graphics graphics, Rectangle source, Rectangle destination, TextureLayer layer)
        {
            // A layer that is not loaded draws nothing.
            if (!_texturePyramids.TryGetValue(layer, out var pyramidInfo))
            {
                return;
            }

            using (var access = _rawPyramidAccessFactory.Create(pyramidInfo))
            {
                // The highest level index is the full resolution one, whose pixels match
                // measurement coordinates.
                DrawTiles(graphics, access, pyramidInfo, pyramidInfo.Levels - 1, source, destination);
            }
        }

        /// <summary>
        /// Draws the tiles of one level that the source area (in that level's pixels) covers.
        /// </summary>
        private static void DrawTiles(Graphics graphics, IRawPyramidAccess access, IPyramidInfo pyramidInfo, int level, Rectangle source, Rectangle destination)
        {
            var tileSize = pyramidInfo.TileSize;
            // Per-axis ratio of destination to source pixels, applied to the visible part of each
            // tile.
            var scaleX = (float)destination.Width / source.Width;
            var scaleY = (float)destination.Height / source.Height;
            // Integer division gives the first tile touching the source, and the loop stops at the
            // first tile that starts at or past the bottom edge. With 256-pixel tiles and a source
            // from y 300 to 700, tile rows 1 and 2 are drawn, and row 3, which starts at 768, is
            // not.
            for (var tileY = source.Top / tileSize.Height; tileY * tileSize.Height < source.Bottom; tileY++)
            {
                for (var tileX = source.Left / tileSize.Width; tileX * tileSize.Width < source.Right; tileX++)
                {
                    using (var tile = access.GetTileData(tileX, tileY, level))
                    {
                        // A null tile is skipped, leaving whatever is already drawn there.
                        if (tile == null)
                        {
                            continue;
                        }

                        // The tile's own width and height are used, so smaller tiles at the image
                        // edge are bounded correctly.
                        var tileBounds = new Rectangle(tileX * tileSize.Width, tileY * tileSize.Height, tile.Width, tile.Height);
                        // Only the overlap with the source is drawn. Its offset from the source
                        // origin is scaled into the destination, and its offset from the tile
                        // origin selects the pixels inside the tile.
                        var part = Rectangle.Intersect(tileBounds, source);
                        var target = new RectangleF(destination.X + (part.X - source.X) * scaleX, destination.Y + (part.Y - source.Y) * scaleY,
                            part.Width * scaleX, part.Height * scaleY);
                        graphics.DrawImage(tile, target, new RectangleF(part.X - tileBounds.X, part.Y - tileBounds.Y, part.Width, part.Height), GraphicsUnit.Pixel);
                    }
                }
            }
        }
    }
}
