/*
 * Reads 8-bit indexed tiles of an image pyramid through a tile provider and caches the locked tile
 * bitmaps by tile position and level. Single pixels, region traversals and region histograms are
 * all served from that cache through GetTileData, which loads and locks a tile on first use under
 * a lock. IterateInSubregions is the core traversal. It walks the full-resolution tile grid
 * covering a region and yields, for each of those tiles, the matching slice of the tile at a
 * coarser level. GetDataByTiles instead streams every pixel straight from the provider, bypassing
 * the cache. Disposing releases the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess
{

    public class RawPyramidAccess : IRawPyramidAccess, IDisposable
    {
        #region TileDescriptor

        /// <summary>
        /// Deriving from Tuple gives structural equality and hashing, so descriptors with equal X,
        /// Y and Level find the same cache entry.
        /// </summary>
        private class TileDescriptor : Tuple<int, int, int>
        {
            public int X { get { return Item1; } }
            public int Y { get { return Item2; } }
            public int Level { get { return Item3; } }

            public TileDescriptor(int x, int y, int level) : base(x, y, level) { }

            /// <summary>
            /// Integer division gives the tile index: with 256-pixel tiles, coordinate (600, 100)
            /// lies in tile (2, 0).
            /// </summary>
            public static TileDescriptor CreateFromCoordinate(Point coordinate, Size tileSize, int level)
            {
                return new TileDescriptor(coordinate.X / tileSize.Width, coordinate.Y / tileSize.Height, level);
            }
        }
        #endregion

        #region Fields
        private readonly IPyramidInfo _pyramidInfo;
        private readonly IRawPyramidTileProvider _rawPyramidTileProvider;
        /// <summary>
        /// Shared by every read path. It is guarded by _lockObject so that lookup and insertion
        /// happen as one step across threads.
        /// </summary>
        private readonly FixedSizeCache<TileDescriptor, BitmapDataCache> _bitmapCache =
            new FixedSizeCache<TileDescriptor, BitmapDataCache>(9);
        private readonly object _lockObject;
        #endregion

        #region Init
        public RawPyramidAccess(IPyramidInfo pyramidInfo, IRawPyramidTileProvider rawPyramidTileProvider)
        {
            _pyramidInfo = pyramidInfo;
            _rawPyramidTileProvider = rawPyramidTileProvider;
            _lockObject = new object();
        }
        #endregion

        #region IRawPyramidAccess Implementation
        public byte GetValueAtPoint(Point coordinate)
        {
            return GetRootLevelPixel(coordinate);
        }

        /// <summary>
        /// The region is given in coordinates of the level that lies levelsFromBottom steps below
        /// the root. The root, at index Levels - 1, is read when levelsFromBottom is 0.
        /// </summary>
        public IEnumerable<PyramidRegion> IterateInSubregions(IImageRegion region, int levelsFromBottom)
        {
            int rootLevel = _pyramidInfo.Levels - 1;

            int readingLevel = rootLevel - levelsFromBottom;

            int scaleFactor = (int)Math.Pow(2, levelsFromBottom);

            var scaledRegion = region.Bounds;
            // Converts back to root coordinates to find which root tiles the region covers. Right
            // - 1 and Bottom - 1 below are the last pixels inside it.
            Rectangle vectorizingRect = new Rectangle(
                scaledRegion.X * scaleFactor,
                scaledRegion.Y * scaleFactor,
                scaledRegion.Width * scaleFactor,
                scaledRegion.Height * scaleFactor);

            TileDescriptor topLeftTile = TileDescriptor.CreateFromCoordinate(new Point(vectorizingRect.Left, vectorizingRect.Top), _pyramidInfo.TileSize, rootLevel);
            TileDescriptor bottomRightTile = TileDescriptor.CreateFromCoordinate(new Point(vectorizingRect.Right - 1,
                vectorizingRect.Bottom - 1),
                _pyramidInfo.TileSize,
                rootLevel);
            // X is the outer loop, so tiles come column by column. Callers that zip two of these
            // sequences rely on both following this same order.
            for (int tileX = topLeftTile.X; tileX <= bottomRightTile.X; tileX++)
            {
                for (int tileY = topLeftTile.Y; tileY <= bottomRightTile.Y; tileY++)
                {
                    // Several root tiles share one coarser tile. With scaleFactor 4, root tiles 4
                    // through 7 all map to coarser tile 1, so each coarser tile is yielded once
                    // for every root tile it covers.
                    var vectorTileX = tileX / scaleFactor;
                    var vectorTileY = tileY / scaleFactor;

                    var vectorTile = new TileDescriptor(vectorTileX, vectorTileY, readingLevel);

                    // The negated origin of the coarser tile, in reading-level coordinates.
                    int offsetX = -vectorTileX* _pyramidInfo.TileSize.Width;
                    int offsetY = -vectorTileY* _pyramidInfo.TileSize.Height;

                    Point tileLocationInRoot = new Point(tileX * _pyramidInfo.TileSize.Width,
                        tileY * _pyramidInfo.TileSize.Height);

                    Rectangle tileBoundsInRoot = new Rectangle(tileLocationInRoot, _pyramidInfo.TileSize);

                    // The root tile's footprint at the reading level. With 256-pixel tiles and
                    // scaleFactor 4, root tile 5 covers x 320..383, which is offset 64 inside
                    // coarser tile 1. Intersecting with the region limits iteration to that slice.
                    Rectangle normalizedTileBounds = new Rectangle(
                        tileBoundsInRoot.X / scaleFactor,
                        tileBoundsInRoot.Y / scaleFactor,
                        tileBoundsInRoot.Width / scaleFactor,
                        tileBoundsInRoot.Height / scaleFactor
                    );

                    var localIntersectionRect = region.Intersect(normalizedTileBounds);

                    // The reference is released when the consumer requests the next element or
                    // stops enumerating. A yielded PyramidRegion's tile data should therefore only
                    // be used before advancing.
                    using (ReferenceCounted<BitmapDataCache> tileData = GetTileData(vectorTile))
                    {
                        if (tileData != null)
                        {
                            yield return new PyramidRegion(
                                tileData,
                                tileX,
                                tileY,
                                new Point(offsetX, offsetY),
                                localIntersectionRect,
                                scaleFactor);
                        }
                        else
                        {
                            // A missing tile still produces an element, which keeps sequences
                            // zipped by position aligned.
                            yield return null;
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Artificial limit, which is not related to the need of algorithms, those just need to ensure they don't process the pyramid too
        /// often.
        /// </summary>
        public int NumTiles()
        {
            var imageSize = _pyramidInfo.OverallSize;
            var tileSize = _pyramidInfo.TileSize;

            // Ceiling division counts partial edge tiles: a 1000×600 image with 256-pixel tiles
            // gives 4 × 3 = 12.
            var numTilesWidth = (int)Math.Ceiling((double)imageSize.Width / tileSize.Width);
            var numTilesHeight = (int)Math.Ceiling((double)imageSize.Height / tileSize.Height);

            return numTilesWidth * numTilesHeight;
        }

        public Size TileSize
        {
            get { return _pyramidInfo.TileSize; }
        }
        /// <summary>
        /// The readingLevel argument is passed on as levelsFromBottom. Cancellation is checked
        /// after each point and ends the traversal silently.
        /// </summary>
        void DoForRegion(IImageRegion region, int readingLevel, Action<ReferenceCounted<BitmapDataCache>, Point, Point> action, CancellationToken? cancellationToken = null)
        {
            // Iterated lazily, so each tile reference is held while the points of its region are
            // visited.
            var pyramids = IterateInSubregions(region, readingLevel);
            foreach (var pyramidRegion in pyramids)
            {
                if (pyramidRegion == null)
                {
                    continue;
                }
                foreach (var point in pyramidRegion.IterPoints())
                {
                    action(pyramidRegion.TileData, point.PointRelativeToTile, point.PointAbsoluteCoords);
                    if (cancellationToken.HasValue)
                    {
                        if (cancellationToken.Value.IsCancellationRequested)
                        {
                            return;
                        }
                    }
                }
            }
        }
        #region Image Data Querying
        byte GetRootLevelPixel(Point coordinate)
        {
            // The remainder gives the position inside the root tile that GetRootLevelTileData
            // selects from the same coordinate.
            var relativeCoordinate = new Point(coordinate.X % _pyramidInfo.TileSize.Width,
                coordinate.Y % _pyramidInfo.TileSize.Height);
            using (var rootLevelData = GetRootLevelTileData(coordinate))
            {
                return GetIndexedPixel(rootLevelData, relativeCoordinate);
            }
        }

        internal static byte GetIndexedPixel(ReferenceCounted<BitmapDataCache> bitmapDataCache, Point position)
        {
            // A missing tile reads as 0, the same value as an absent phase.
            if (bitmapDataCache == null)
            {
                return 0;
            }
            BitmapData bData = bitmapDataCache.Object.BitmapData;
            if (position.X < 0 || position.X >= bData.Width)
            {
                throw new ArgumentOutOfRangeException("x", String.Format("x should be in 0-{0}", bData.Width));
            }

            if (position.Y < 0 || position.Y >= bData.Height)
            {
                throw new ArgumentOutOfRangeException("y", String.Format("y should be in 0-{0}", bData.Height));
            }

            Trace.Assert(bData.PixelFormat == PixelFormat.Format8bppIndexed);

            return bitmapDataCache.Object.GetPixel(position);
        }


        ReferenceCounted<BitmapDataCache> GetRootLevelTileData(Point coordinate)
        {
            return GetTileData(coordinate, _pyramidInfo.Levels - 1);
        }

        ReferenceCounted<BitmapDataCache> GetTileData(Point coordinate, int level)
        {
            Size tileSize = _pyramidInfo.TileSize;
            var tile = TileDescriptor.CreateFromCoordinate(coordinate, tileSize, level);

            return GetTileData(tile);
        }

        ReferenceCounted<BitmapDataCache> GetTileData(TileDescriptor tile)
        {
            lock (_lockObject)
            {
                // A hit returns straight from the cache. Missing tiles are never cached, so every
                // request for one goes back to the provider.
                if (_bitmapCache.ContainsKey(tile))
                {
                    return _bitmapCache.GetValue(tile);
                }

                Bitmap rawBitmap = GetTileData(tile.X, tile.Y, tile.Level);
                if (rawBitmap != null)
                {
                    // Locked read-only as 8bpp indexed, and the bitmap is stored together with its
                    // BitmapData in the cache entry.
                    var bData = rawBitmap.LockBits(new Rectangle(0, 0, rawBitmap.Width, rawBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);

                    _bitmapCache.Add(tile, new BitmapDataCache(rawBitmap, bData));
                    return _bitmapCache.GetValue(tile);
                }
                return null;
            }

        }
        #endregion

        #region Image Data Loading
        /// <summary>
        /// Returns null without loading when the provider reports that the tile does not exist.
        /// </summary>
        public Bitmap GetTileData(int tileX, int tileY, int level)
        {
            if (!_rawPyramidTileProvider.TileExists(_pyramidInfo, tileX, tileY, level))
            {
                return null;
            }
            return
                _rawPyramidTileProvider.LoadBitmap8Bit(_pyramidInfo, tileX, tileY, level);
        }
        #endregion
        /// <summary>
        /// Streams every pixel index, in row order within each tile, with tiles taken left to right
        /// and then top to bottom, and edge tiles clipped to OverallSize. A null bitmap contributes
        /// no values, which leaves the stream shorter than width × height.
        /// </summary>
        public IEnumerable<float> GetDataByTiles()
        {
            Size tileSize = _pyramidInfo.TileSize;
            Size measurementSize = _pyramidInfo.OverallSize;

            int currentY = 0;
            int currentHeight = tileSize.Height;
            do
            {
                int currentX = 0;
                int currentWidth = tileSize.Width;
                // Only the last tile row is clipped. currentHeight is not reset afterwards because
                // no row follows it.
                if (currentY + tileSize.Height > measurementSize.Height)
                {
                    currentHeight = measurementSize.Height - currentY;
                }
                do
                {
                    // Only the last tile in a row is clipped: a width of 600 with 256-pixel tiles
                    // gives widths 256, 256 and 88. After that, currentX equals the width exactly
                    // and the loop ends.
                    if (currentX + tileSize.Width > measurementSize.Width)
                    {
                        currentWidth = measurementSize.Width - currentX;
                    }

                    using (var currentBitmap = _rawPyramidTileProvider.LoadBitmap8Bit(_pyramidInfo, currentX / tileSize.Width, currentY / tileSize.Height))
                    {
                        if (currentBitmap != null)
                        {
                            using (LockedBitmap lockedBitmap = LockedBitmap.CreateReadonly(currentBitmap))
                            {
                                for (int pixelY = 0; pixelY < currentHeight; pixelY++)
                                {
                                    int offset = lockedBitmap.PixelOffset(0, pixelY);
                                    for (int pixelX = 0; pixelX < currentWidth; pixelX++)
                                    {
                                        yield return lockedBitmap.GetPixelIndex(offset++);
                                    }
                                }
                            }
                        }

                    }
                    currentX += currentWidth;
                }
                while (currentX != measurementSize.Width);
                currentY += currentHeight;
            }
            while (currentY != measurementSize.Height);
        }

        /// <summary>
        /// Counts every pixel of the region at full resolution, reading through the cache.
        /// </summary>
        public Histogram8Bit GetHistogram(IImageRegion region)
        {
            Histogram8Bit tempBseHistogram = new Histogram8Bit();

            DoForRegion(region, 0, (tileData, relPoint, absPoint) =>
            {
                var b = GetIndexedPixel(tileData, relPoint);
                tempBseHistogram.AddOne(b);
            });

            return tempBseHistogram;
        }
        #endregion

        static byte GetByteData(BitmapData bitmapData, Point position)
        {
            return GetByteData(bitmapData, position.X, position.Y);
        }

        /// <summary>
        /// Reads the byte at x + y × Stride, since 8bpp indexed data holds one byte per pixel.
        /// There is no bounds check, so coordinates must lie inside the bitmap.
        /// </summary>
        static unsafe byte GetByteData(BitmapData bitmapData, int x, int y)
        {
            byte* pData = (byte*)bitmapData.Scan0;
            return pData[x + y * bitmapData.Stride];
        }
        #region IDisposable Support
        private bool disposedValue = false;


        /// <summary>
        /// disposedValue makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _bitmapCache.Dispose();

                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Counts the pixels of a rectangle given in tile-relative coordinates, column by column,
        /// through GetByteData. tileData must be non-null and the rectangle must lie inside the
        /// tile, because unlike GetIndexedPixel nothing here checks either.
        /// </summary>
        public static Histogram8Bit GetHistogram(ReferenceCounted<BitmapDataCache> tileData, Rectangle rectangle)
        {
            Histogram8Bit histogram = new Histogram8Bit();

            int right = rectangle.X + rectangle.Width;
            int bottom = rectangle.Y + rectangle.Height;

            BitmapData bitmapData = tileData.Object.BitmapData;

            for (int x = rectangle.X;
                x < right;
                x++)
            {
                for (int y = rectangle.Y;
                    y < bottom;
                    y++)
                {
                    histogram.AddOne(RawPyramidAccess.GetByteData(bitmapData, x, y));
                }
            }

            return histogram;
        }



        #endregion

    }
}
