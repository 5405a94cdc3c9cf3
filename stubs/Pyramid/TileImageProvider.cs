// Stand-in for the tile providers and tile cache of Rendario.Common.Pyramid (outside imaging library, not
// served by any registry). Tiles are TIFF files under a folder, named by the pyramid's path template
// ("l_{l}\c_{c}\tile_{r}.tif"); a tile never written reads as black. Loaded tiles are kept in a shared
// TileBitmapCache up to its byte capacity.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rendario.Applications.Common;

namespace Rendario.Common.Pyramid
{
    public interface ITileImageProvider
    {
        Size TileSize { get; }
        string FilePathTemplate { get; }
        PixelFormat PixelFormat { get; }

        /// <summary>
        /// A copy of the tile; the caller disposes it.
        /// </summary>
        Bitmap LoadTile(int level, int column, int row);

        void SaveTile(int level, int column, int row, Bitmap tile);
    }

    public class TileImageProvider : ITileImageProvider
    {
        private readonly string _folder;
        private readonly TileBitmapCache _cache;
        private readonly bool _readOnly;

        public TileImageProvider(string folder, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool readOnly)
            : this(folder, tileSize, filePathTemplate, cache, readOnly, PixelFormat.Format32bppArgb)
        {
        }

        protected TileImageProvider(string folder, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool readOnly, PixelFormat pixelFormat)
        {
            _folder = folder;
            TileSize = tileSize;
            FilePathTemplate = filePathTemplate;
            _cache = cache;
            _readOnly = readOnly;
            PixelFormat = pixelFormat;
        }

        public Size TileSize { get; }
        public string FilePathTemplate { get; }
        public PixelFormat PixelFormat { get; }

        /// <summary>
        /// The file of a tile: the template's {l}, {c} and {r} replaced, under the folder.
        /// </summary>
        public static string GenerateFilename(string folder, string filePathTemplate, int level, int column, int row)
        {
            var relative = filePathTemplate
                .Replace("{l}", level.ToString())
                .Replace("{c}", column.ToString())
                .Replace("{r}", row.ToString())
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(folder, relative);
        }

        public Bitmap LoadTile(int level, int column, int row)
        {
            var file = GenerateFilename(_folder, FilePathTemplate, level, column, row);
            var cached = _cache?.Get(file);
            if (cached != null)
                return cached;
            Bitmap tile;
            if (File.Exists(file))
            {
                using (var loaded = TiffFile.Read(file))
                {
                    tile = loaded.PixelFormat == PixelFormat ? TileBitmaps.CopyOf(loaded) : TileBitmaps.Convert(loaded, PixelFormat);
                }
            }
            else
            {
                tile = TileBitmaps.Create(TileSize.Width, TileSize.Height, PixelFormat);
            }
            _cache?.Put(file, tile);
            return tile;
        }

        public void SaveTile(int level, int column, int row, Bitmap tile)
        {
            if (_readOnly)
                throw new InvalidOperationException("The pyramid was opened read-only");
            var file = GenerateFilename(_folder, FilePathTemplate, level, column, row);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            TiffFile.Write(file, tile);
            _cache?.Put(file, tile);
        }
    }

    /// <summary>
    /// Tiles of 8-bit grey levels (indexed, grey palette).
    /// </summary>
    public class GrayscaleTileImageProvider : TileImageProvider
    {
        public GrayscaleTileImageProvider(string folder, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool readOnly)
            : base(folder, tileSize, filePathTemplate, cache, readOnly, PixelFormat.Format8bppIndexed)
        {
        }
    }

    /// <summary>
    /// Tiles of 32-bit colour.
    /// </summary>
    public class PerseusTileImageProvider : TileImageProvider
    {
        public PerseusTileImageProvider(string folder, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool readOnly)
            : base(folder, tileSize, filePathTemplate, cache, readOnly, PixelFormat.Format32bppArgb)
        {
        }
    }
}

// The tile cache sits in the library's namespace Rendario.Applications.Common, where PyramidImageCache looks for it.
namespace Rendario.Applications.Common
{
    /// <summary>
    /// Keeps copies of recently used tiles of one size and format, up to a byte capacity; the
    /// oldest are dropped first.
    /// </summary>
    public class TileBitmapCache
    {
        public const long DefaultCapacityBytes = 64L * 1024 * 1024;

        private readonly Dictionary<string, Bitmap> _tiles = new Dictionary<string, Bitmap>();
        private readonly LinkedList<string> _order = new LinkedList<string>();
        private readonly long _tileBytes;

        public TileBitmapCache(int tileWidth, int tileHeight, PixelFormat pixelFormat, long capacityBytes = DefaultCapacityBytes)
        {
            TileWidth = tileWidth;
            TileHeight = tileHeight;
            PixelFormat = pixelFormat;
            CapacityBytes = capacityBytes;
            _tileBytes = Math.Max(1L, (long)tileWidth * tileHeight * Image.GetPixelFormatSize(pixelFormat) / 8);
        }

        public int TileWidth { get; }
        public int TileHeight { get; }
        public PixelFormat PixelFormat { get; }
        public long CapacityBytes { get; }
        public int CapacityTiles { get; private set; }

        public int Count
        {
            get { lock (_tiles) return _tiles.Count; }
        }

        /// <summary>
        /// Fixes how many tiles the capacity holds (tiles are made when first loaded).
        /// </summary>
        public void AllocateFullCapacity()
        {
            CapacityTiles = (int)Math.Max(1L, CapacityBytes / _tileBytes);
        }

        internal Bitmap Get(string file)
        {
            lock (_tiles)
            {
                Bitmap tile;
                if (!_tiles.TryGetValue(file, out tile))
                    return null;
                _order.Remove(file);
                _order.AddLast(file);
                return Rendario.Common.Pyramid.TileBitmaps.CopyOf(tile);
            }
        }

        internal void Put(string file, Bitmap tile)
        {
            if (tile.Width != TileWidth || tile.Height != TileHeight || tile.PixelFormat != PixelFormat)
                return;
            lock (_tiles)
            {
                Bitmap old;
                if (_tiles.TryGetValue(file, out old))
                {
                    old.Dispose();
                    _order.Remove(file);
                }
                _tiles[file] = Rendario.Common.Pyramid.TileBitmaps.CopyOf(tile);
                _order.AddLast(file);
                var capacity = CapacityTiles > 0 ? CapacityTiles : (int)Math.Max(1L, CapacityBytes / _tileBytes);
                while (_tiles.Count > capacity)
                {
                    var oldest = _order.First.Value;
                    _order.RemoveFirst();
                    _tiles[oldest].Dispose();
                    _tiles.Remove(oldest);
                }
            }
        }

        public void Clear()
        {
            lock (_tiles)
            {
                foreach (var tile in _tiles.Values)
                    tile.Dispose();
                _tiles.Clear();
                _order.Clear();
            }
        }
    }
}
