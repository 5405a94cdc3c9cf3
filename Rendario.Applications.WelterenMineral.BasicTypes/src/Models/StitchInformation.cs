/*
 * Records where each acquired tile sits in the stitched image and answers which tile owns a pixel
 * or a rectangle. The constructor copies the tiles into a list, which is kept as Tiles, and builds
 * one TileInfo per tile in parallel, keyed by TileId. Each TileInfo computes its visible area
 * once: its own rectangle, clipped to the stitched bounds, minus the rectangles of every tile
 * whose id the comparer orders before it. Because of that subtraction, a pixel covered by several
 * tiles belongs only to the earliest one. All lookups read TilesById; only StitchedImageSize and
 * Tiles are serialized, and TilesById is rebuilt through the constructor.
 */
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Disposable;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MoreLinq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class StitchInformation : IStitchInformation
    {
        /// <summary>
        /// This same image size is used for the stitched image files, as well as for the reference BSE image.
        /// </summary>
        public Size StitchedImageSize
        {
            get; private set;
        }

        /// <summary>
        /// Always anchored at (0,0), so stitched coordinates run from 0 to the width and height in
        /// pixels, with the upper edges excluded.
        /// </summary>
        [JsonIgnore]
        public Rectangle StitchedImageBounds
        {
            get { return new Rectangle(new Point(0, 0), StitchedImageSize); }
        }

        /// <summary>
        /// The size of one acquired tile (all tiles of a measurement share it).
        /// </summary>
        [JsonIgnore]
        public Size AcquisitionTileSize => Tiles.Select(t => t.Region.Size).FirstOrDefault();

        public IEnumerable<Tile> Tiles
        {
            get; private set;
        }

        [JsonIgnore]
        public IReadOnlyDictionary<Point, ITile> TilesById { get; private set; }

        public StitchInformation(Size stitchedImageSize, IEnumerable<Tile> tiles)
        {
            StitchedImageSize = stitchedImageSize;
            // The tiles are materialized once so the parallel loop can index them and every
            // TileInfo scans the same list that Tiles exposes.
            var tileList = tiles.ToList();
            Tiles = tileList;
            TilesById = BuildTilesById(tileList);

        }

        private IReadOnlyDictionary<Point, ITile> BuildTilesById(List<Tile> tiles)
        {
            var tilesById = new ConcurrentDictionary<Point, ITile>();

            // Each worker thread creates one ThreadPriorityIdle at ThreadPriority.Lowest and
            // disposes it when that worker finishes. Every TileInfo scans all tiles, so the work
            // grows with the square of the tile count.
            Parallel.For<ThreadPriorityIdle>(0, tiles.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, () => new ThreadPriorityIdle(ThreadPriority.Lowest), (i, loopState, tp) =>
              {
                  var id = tiles[i].TileId;
                  var value = new TileInfo(tiles[i], StitchedImageBounds, Tiles);
                  // With a repeated TileId the dictionary keeps one entry, and which tile's value
                  // is kept depends on which worker writes last.
                  tilesById.AddOrUpdate(id, value, (p, t) => value );
                  return tp;
              }, tp => tp.Dispose());

            return tilesById;
        }

        public ITile GetTileContaining(Point globalPosition)
        {
            // Visible regions of tiles with different ids do not overlap, so at most one match is
            // expected. The result is null for a point outside every visible region, such as one
            // outside the stitched bounds.
            return TilesById.Values.SingleOrDefault(t => t.PixelBelongsToTile(globalPosition));
        }

        public List<ITile> GetTilesIntersecting(Rectangle globalRectangle)
        {
            // Linear scan over every tile; the list is empty when nothing overlaps.
            return TilesById.Values.Where(t => t.TileIntersectsRectangle(globalRectangle)).ToList();
        }

        public IImageRegion GetImageRegion(MeasuredPoint measuredPoint)
        {
            return GetImageRegion(measuredPoint.TileId, measuredPoint.RepresentedRegion);
        }

        /// <summary>
        /// representedRegion is in the tile's own pixel coordinates. The indexer throws
        /// KeyNotFoundException for an id that is not in the map.
        /// </summary>
        public IImageRegion GetImageRegion(Point tileId, Rectangle representedRegion)
        {
            var tile = TilesById[tileId];
            return tile.GetVisibleRegion(representedRegion);
        }

        /// <summary>
        /// Plain serializable placement of one tile: its grid id and its rectangle in
        /// stitched-image pixels.
        /// </summary>
        public class Tile
        {
            public Point TileId { get; private set; }
            /// <summary>
            /// In pixel units, in the global coordinate system of the stitched image, of the upper-left corner of this tile.
            /// </summary>
            public Rectangle Region { get; private set; }

            /// <summary>
            /// For example, id (1,0) at (1000,0) with size 1024×768 gives Region (1000,0,1024,768).
            /// </summary>
            public Tile(Point tileId, Point stitchedPosition, Size size) : this(tileId, new Rectangle(stitchedPosition, size))
            {
            }

            [JsonConstructor]
            public Tile(Point tileId, Rectangle region)
            {
                TileId = tileId;
                Region = region;
            }
        }

        private class TileInfo : ITile
        {
            private readonly Tile _tile;
            private readonly ImageRegion _displayRegion;

            public TileInfo(Tile tile, Rectangle stitchedImageBounds, IEnumerable<Tile> allTiles)
            {
                _tile = tile;

                var tileIdComparer = new PointComparerYThenX();
                // Compare > 0 keeps only tiles ordered strictly before this tile, so the tile
                // never excludes itself, and a duplicate id excludes nothing.
                var overlyingTiles = allTiles.Where(ot => tileIdComparer.Compare(tile.TileId, ot.TileId) > 0).ToList();

                // The GDI+ Region holds native resources, so it is disposed once the scans have
                // been read out.
                using (var region = new Region(_tile.Region))
                {
                    region.Intersect(stitchedImageBounds);

                    foreach (var overlyingTile in overlyingTiles)
                    {
                        // Example: A at (0,0,100,100) ordered first and B at (90,0,100,100) leave
                        // B with (100,0,90,100); columns 90 to 99 belong to A.
                        region.Exclude(overlyingTile.Region);
                    }

                    // The identity matrix returns the scans in pixel coordinates. Every input
                    // rectangle has integer edges, so Truncate drops no area.
                    var regionScans = region.GetRegionScans(new System.Drawing.Drawing2D.Matrix()).Select(Rectangle.Truncate).ToList();
                    _displayRegion = new ImageRegion(regionScans.Select(a => new RegionSegment(a)).ToList());
                }
            }

            public Point TileId { get { return _tile.TileId; } }

            public Point GlobalPositionFromPositionWithinTile(Point positionWithinTile)
            {
                var tileLocation = _tile.Region.Location;
                // Example: a tile at (1000,500) maps the local point (10,20) to (1010,520).
                return new Point(positionWithinTile.X + tileLocation.X, positionWithinTile.Y + tileLocation.Y);
            }

            public Rectangle GlobalPositionFromPositionWithinTile(Rectangle regionWithinTile)
            {
                // Only the location shifts; the size is unchanged.
                return new Rectangle(GlobalPositionFromPositionWithinTile(regionWithinTile.Location), regionWithinTile.Size);
            }

            public Point PositionWithinTileFromGlobalPosition(Point globalPosition)
            {
                var tileLocation = _tile.Region.Location;
                // This is the inverse of GlobalPositionFromPositionWithinTile: (1010,520) gives
                // (10,20) for the same tile.
                return new Point(globalPosition.X - tileLocation.X, globalPosition.Y - tileLocation.Y);
            }

            public bool PixelBelongsToTile(Point globalPosition)
            {
                return _displayRegion.Includes(globalPosition);
            }
            public bool TileIntersectsRectangle(Rectangle rectangle)
            {
                return _displayRegion.Intersects(rectangle);
            }

            public IImageRegion GetVisibleRegion(Rectangle regionWithinTile)
            {
                // The local rectangle is moved into stitched coordinates and then clipped to what
                // this tile shows. The result can be empty when earlier tiles cover it.
                var representedGlobalRegion = GlobalPositionFromPositionWithinTile(regionWithinTile);
                return _displayRegion.Intersect(representedGlobalRegion);
            }

        }

        public interface ITile
        {
            Point TileId { get; }
            Point GlobalPositionFromPositionWithinTile(Point positionWithinTile);
            Rectangle GlobalPositionFromPositionWithinTile(Rectangle regionWithinTile);
            Point PositionWithinTileFromGlobalPosition(Point globalPosition);
            bool PixelBelongsToTile(Point globalPosition);
            IImageRegion GetVisibleRegion(Rectangle regionWithinTile);
            bool TileIntersectsRectangle(Rectangle rectangle);
        }
    }
}
