/*
 * Pairs a reference-counted tile cache and its tile indices with the pixels of one image region,
 * and maps each of those pixels into two coordinate spaces. IterPoints walks the region's included
 * pixels and yields, per pixel, its position inside the tile (pixel plus offset) and its absolute
 * position (pixel times the scale factor). For example, pixel (3,4) with offset (10,0) and scale
 * factor 2 yields tile point (13,4) and absolute point (6,8).
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess {
    public class PyramidRegion {
        /// <summary>
        /// Multiplier applied to each region pixel to give its absolute coordinate.
        /// </summary>
        private readonly int _scaleFactor;
        /// <summary>
        /// Added to each region pixel to give its position within the tile.
        /// </summary>
        private readonly Point _offset;
        private readonly IImageRegion _intersectingRegion;

        public PyramidRegion(
            ReferenceCounted<BitmapDataCache> tileData,
            int readTileX,
            int readTileY,
            Point offset,
            IImageRegion intersectingRegion,
            int scaleFactor
        ) {
            TileData = tileData;
            ReadTileX = readTileX;
            ReadTileY = readTileY;

            _offset = offset;
            _intersectingRegion = intersectingRegion;
            _scaleFactor = scaleFactor;
        }

        public ReferenceCounted<BitmapDataCache> TileData {
            get;
            private set;
        }

        public int ReadTileX {
            get;
            private set;
        }

        public int ReadTileY {
            get;
            private set;
        }

        /// <summary>
        /// Iterator: nothing runs until the result is enumerated, and each enumeration reads
        /// IncludedPixels afresh.
        /// </summary>
        public IEnumerable<PointIterator> IterPoints() {
            foreach (var originalPoint in _intersectingRegion.IncludedPixels) {
                // Built from the unshifted pixel, so the offset never affects absolute
                // coordinates.
                var absolutePoint = new Point(originalPoint.X * _scaleFactor, originalPoint.Y * _scaleFactor);
                var tilePoint = originalPoint;
                // tilePoint is a copy of the struct, so Offset shifts only the copy and leaves the
                // region's pixel unchanged.
                tilePoint.Offset(_offset);
                yield return new PointIterator(tilePoint, absolutePoint);
            }
            yield break;
        }

        public class PointIterator {
            public PointIterator(Point pointRelativeToTile, Point pointAbsoluteCoords) {
                PointAbsoluteCoords = pointAbsoluteCoords;
                PointRelativeToTile = pointRelativeToTile;
            }

            public Point PointRelativeToTile {
                get;
                private set;
            }

            public Point PointAbsoluteCoords {
                get;
                private set;
            }
        }
    }
}
