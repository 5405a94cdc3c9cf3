/*
 * Locates and loads pyramid tiles stored as files. Both methods resolve a tile path from the
 * pyramid info and a level, taking the last level when none is given. LoadBitmap8Bit returns null
 * for a missing file, and otherwise gives the bitmap a linear grayscale palette.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.FileLoading;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess {
    public class RawPyramidTileProvider : IRawPyramidTileProvider {
        public bool TileExists(
            IPyramidInfo pyramidInfo,
            int tileX,
            int tileY,
            int? requestedLevel = null
        ) {
            // With no requested level, uses Levels - 1, e.g. level 4 for a five-level pyramid.
            var level = requestedLevel ?? pyramidInfo.Levels - 1;
            var path = pyramidInfo.PathToTile(level, tileX, tileY);
            return File.Exists(path);
        }

        public Bitmap LoadBitmap8Bit(IPyramidInfo pyramidInfo, int tileX, int tileY, int? requestedLevel = null) {
            var level = requestedLevel ?? pyramidInfo.Levels - 1;

            var path = pyramidInfo.PathToTile(level, tileX, tileY);
            // A missing tile yields null rather than an exception, so callers must check.
            if (!File.Exists(path)) return null;

            using (var fileLoader = new GrayscaleFileLoader(path)) {
                var bitmap = fileLoader.ToBitmap();

                // Possibly the expensive bit:
                var palette = bitmap.Palette;
                var colors = palette.Entries;
                // Needs at least 256 palette entries; entry i becomes gray (i,i,i), so index 128
                // maps to (128,128,128).
                for (var i = 0; i < 256; i++)
                    colors[i] = Color.FromArgb(i, i, i);

                bitmap.Palette = palette;

                // The bitmap outlives the disposed loader, and the caller owns it.
                return bitmap;
            }
        }
    }
}
