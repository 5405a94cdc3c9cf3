// Stand-in for Rendario.Common.Pyramid.ImagePyramid (outside imaging library, not served by any registry).
// Written from the callers in part 012: a tiled image pyramid on disk. Level 0 holds the image at full
// resolution; each further level is the level below shrunk by Step (pixel averages), until the image fits
// one tile. DrawImage writes the level-0 tiles a rectangle touches and rebuilds the tiles above them;
// ReadImage assembles a rectangle of level 0 from its tiles. The parameters live in a definition file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Rendario.Common.Pyramid
{
    public class ImagePyramid : IDisposable
    {
        public const string DefinitionFileName = "pyramid.def";

        // Renderers write and read definition files from several threads at once.
        private static readonly object DefinitionFileLock = new object();

        /// <summary>
        /// What a pyramid's definition file holds.
        /// </summary>
        public class PyramidParameters
        {
            public string FilePathTemplate { get; set; }
            public Size ImageSize { get; set; }
            public Size TileSize { get; set; }
            public int Step { get; set; }
            public Point ImagePos { get; set; }
            public SizeF PhysicalSize { get; set; }
            public SizeF PixelSize { get; set; }
            public int Levels { get; set; }
        }

        private readonly ITileImageProvider _tiles;

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, ITileImageProvider tileImageProvider)
        {
            if (step < 2)
                throw new ArgumentOutOfRangeException(nameof(step), "The step between levels must be 2 or more");
            TileSize = tileSize;
            ImagePos = imagePos;
            ImageSize = imageSize;
            Step = step;
            _tiles = tileImageProvider;
            Levels = CountLevels(imageSize, tileSize, step);
        }

        public Size TileSize { get; }
        public Point ImagePos { get; }
        public Size ImageSize { get; }
        public int Step { get; }
        public int Levels { get; }
        public SizeF PhysicalSize { get; set; }
        public SizeF PixelSize { get; set; }

        public static int CountLevels(Size imageSize, Size tileSize, int step)
        {
            int levels = 1, w = imageSize.Width, h = imageSize.Height;
            while (w > tileSize.Width || h > tileSize.Height)
            {
                w = (w + step - 1) / step;
                h = (h + step - 1) / step;
                levels++;
            }
            return levels;
        }

        /// <summary>
        /// Size of the image at a level.
        /// </summary>
        public Size LevelSize(int level)
        {
            int w = ImageSize.Width, h = ImageSize.Height;
            for (var l = 0; l < level; l++)
            {
                w = (w + Step - 1) / Step;
                h = (h + Step - 1) / Step;
            }
            return new Size(w, h);
        }

        /// <summary>
        /// The rectangle of the full-resolution image, in the tiles' pixel format.
        /// </summary>
        public Image ReadImage(Rectangle bounds) => ReadImage(0, bounds);

        public Bitmap ReadImage(int level, Rectangle bounds)
        {
            var result = TileBitmaps.Create(bounds.Width, bounds.Height, _tiles.PixelFormat);
            foreach (var tile in TilesTouching(level, bounds))
            {
                var tileRect = TileRectangle(tile.X, tile.Y);
                var overlap = Rectangle.Intersect(tileRect, bounds);
                using (var tileBitmap = _tiles.LoadTile(level, tile.X, tile.Y))
                {
                    TileBitmaps.Copy(tileBitmap, new Rectangle(overlap.X - tileRect.X, overlap.Y - tileRect.Y, overlap.Width, overlap.Height),
                                     result, new Point(overlap.X - bounds.X, overlap.Y - bounds.Y));
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the image into the full-resolution rectangle and rebuilds the levels above it.
        /// </summary>
        public void DrawImage(Bitmap image, Rectangle bounds)
        {
            using (var source = image.PixelFormat == _tiles.PixelFormat ? null : TileBitmaps.Convert(image, _tiles.PixelFormat))
            {
                var pixels = source ?? image;
                foreach (var tile in TilesTouching(0, bounds))
                {
                    var tileRect = TileRectangle(tile.X, tile.Y);
                    var overlap = Rectangle.Intersect(tileRect, bounds);
                    using (var tileBitmap = _tiles.LoadTile(0, tile.X, tile.Y))
                    {
                        TileBitmaps.Copy(pixels, new Rectangle(overlap.X - bounds.X, overlap.Y - bounds.Y, overlap.Width, overlap.Height),
                                         tileBitmap, new Point(overlap.X - tileRect.X, overlap.Y - tileRect.Y));
                        _tiles.SaveTile(0, tile.X, tile.Y, tileBitmap);
                    }
                }
            }

            var changed = bounds;
            for (var level = 1; level < Levels; level++)
            {
                // The rectangle of this level that depends on the changed rectangle below.
                var left = changed.Left / Step;
                var top = changed.Top / Step;
                var right = (changed.Right + Step - 1) / Step;
                var bottom = (changed.Bottom + Step - 1) / Step;
                changed = new Rectangle(left, top, right - left, bottom - top);
                foreach (var tile in TilesTouching(level, changed))
                {
                    var tileRect = TileRectangle(tile.X, tile.Y);
                    var below = new Rectangle(tileRect.X * Step, tileRect.Y * Step, tileRect.Width * Step, tileRect.Height * Step);
                    using (var detail = ReadImage(level - 1, below))
                    using (var shrunk = TileBitmaps.Shrink(detail, Step))
                    {
                        _tiles.SaveTile(level, tile.X, tile.Y, shrunk);
                    }
                }
            }
        }

        private Rectangle TileRectangle(int column, int row) =>
            new Rectangle(column * TileSize.Width, row * TileSize.Height, TileSize.Width, TileSize.Height);

        private IEnumerable<Point> TilesTouching(int level, Rectangle bounds)
        {
            bounds.Intersect(new Rectangle(Point.Empty, LevelSize(level)));
            if (bounds.Width <= 0 || bounds.Height <= 0)
                yield break;
            for (var row = bounds.Top / TileSize.Height; row <= (bounds.Bottom - 1) / TileSize.Height; row++)
                for (var column = bounds.Left / TileSize.Width; column <= (bounds.Right - 1) / TileSize.Width; column++)
                    yield return new Point(column, row);
        }

        /// <summary>
        /// Writes the definition file of the pyramid into its folder.
        /// </summary>
        public void WriteDefinitionFiles(string folder)
        {
            Directory.CreateDirectory(folder);
            var c = CultureInfo.CurrentCulture;
            var lines = new[]
            {
                "FilePathTemplate=" + _tiles.FilePathTemplate,
                "ImageSize=" + ImageSize.Width.ToString(c) + "," + ImageSize.Height.ToString(c),
                "TileSize=" + TileSize.Width.ToString(c) + "," + TileSize.Height.ToString(c),
                "Step=" + Step.ToString(c),
                "ImagePos=" + ImagePos.X.ToString(c) + "," + ImagePos.Y.ToString(c),
                "PhysicalSize=" + PhysicalSize.Width.ToString("R", c) + "," + PhysicalSize.Height.ToString("R", c),
                "PixelSize=" + PixelSize.Width.ToString("R", c) + "," + PixelSize.Height.ToString("R", c),
                "Levels=" + Levels.ToString(c)
            };
            lock (DefinitionFileLock)
            {
                File.WriteAllLines(Path.Combine(folder, DefinitionFileName), lines);
            }
        }

        /// <summary>
        /// Reads the definition file of the pyramid in the folder.
        /// </summary>
        public static PyramidParameters ReadDefinitionFile(string folder)
        {
            var c = CultureInfo.CurrentCulture;
            var values = new Dictionary<string, string>();
            string[] lines;
            lock (DefinitionFileLock)
            {
                lines = File.ReadAllLines(Path.Combine(folder, DefinitionFileName));
            }
            foreach (var line in lines)
            {
                var eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            Func<string, int[]> ints = k => Array.ConvertAll(values[k].Split(','), s => int.Parse(s, c));
            Func<string, float[]> floats = k => Array.ConvertAll(values[k].Split(','), s => float.Parse(s, c));
            var imageSize = ints("ImageSize");
            var tileSize = ints("TileSize");
            var imagePos = ints("ImagePos");
            var physicalSize = floats("PhysicalSize");
            var pixelSize = floats("PixelSize");
            return new PyramidParameters
            {
                FilePathTemplate = values["FilePathTemplate"],
                ImageSize = new Size(imageSize[0], imageSize[1]),
                TileSize = new Size(tileSize[0], tileSize[1]),
                Step = int.Parse(values["Step"], c),
                ImagePos = new Point(imagePos[0], imagePos[1]),
                PhysicalSize = new SizeF(physicalSize[0], physicalSize[1]),
                PixelSize = new SizeF(pixelSize[0], pixelSize[1]),
                Levels = int.Parse(values["Levels"], c)
            };
        }

        public void Dispose()
        {
            // Tiles are written as they change, so there is nothing left to save.
        }
    }
}
