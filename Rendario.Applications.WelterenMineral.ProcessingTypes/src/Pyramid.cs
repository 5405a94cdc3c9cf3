/*
 * Keeps a tiled image pyramid on disk and writes value-filled regions into it, with each subclass
 * deciding how a pixel value is painted. The constructor builds an ImagePyramid over a tile
 * provider rooted in the path's data folder, writes its definition files, then reads them back
 * into PyramidInfo. Update handles a batch of regions in three steps: it reads one image covering
 * them all, lets the subclass paint each region, and draws the image back. Update and Dispose both
 * lock the same ImagePyramid, so they never overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Rendario.Applications.Common;

using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils;

using Rendario.Common.Pyramid;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public abstract class Pyramid<TPixel> : IDisposable, IPyramid<TPixel>
    {
        private readonly IPyramidInfo _pyramidInfo;


        public IPyramidInfo PyramidInfo => _pyramidInfo;

        private readonly ImagePyramid _pyramid;

       

        protected abstract void UpdateTempImage(LockedBitmap lockedBitmap, IImageRegion region, TPixel regionValue);

        /// <summary>
        /// CreatePyramid writes the definition files before GetPyramidParameters reads them, so
        /// this order must stay; PyramidInfo therefore holds what was read back from disk, not the
        /// defaults passed in.
        /// </summary>
        protected Pyramid(string path, Size imageSize, PyramidType pyramidType, PyramidImageCache pyramidImageCache)
        {
            _pyramid = CreatePyramid(path, GetDefaultPyramidParameters(imageSize, pyramidImageCache), pyramidType, pyramidImageCache);

            var pyramidParameters = GetPyramidParameters(path);
            _pyramidInfo = new PyramidInfo(path, pyramidParameters);
        }

        public void Dispose()
        {
            // Taking the same lock as Update stops disposal from landing in the middle of a read,
            // paint and draw batch.
            lock (_pyramid)
            {
                _pyramid.Dispose();
            }
        }

        protected enum PyramidType
        {
            MergedColour,
            GrayScaleAdditive
        }

        private static ImagePyramid.PyramidParameters GetDefaultPyramidParameters(Size pyramidSize, IPyramidImageCache pyramidImageCache)
        {
            // Tile size and step come from the shared cache settings, so pyramid tiles match the
            // tile size the shared caches were built with.
            return new ImagePyramid.PyramidParameters
            {
                FilePathTemplate = @"l_{l}\c_{c}\tile_{r}.tif",
                ImageSize = pyramidSize,
                TileSize = pyramidImageCache.DefaultPyramidTileSize,
                Step = pyramidImageCache.DefaultPyramidStep,
                ImagePos = new Point(0, 0)
            };
        }

        public void Update(IEnumerable<Tuple<IImageRegion, TPixel>> updates)
        {
            // The updates are enumerated once here, so Any, the union and the loop all reuse the
            // same list; an empty batch returns before any lock is taken or any tile is read.
            IList<Tuple<IImageRegion, TPixel>> updatesList = updates.ToList();
            if (!updatesList.Any())
                return;

            lock (_pyramid)
            {
                // A single union rectangle gives one ReadImage and one DrawImage per batch; pixels
                // inside the union but outside every region are drawn back just as they were read.
                var overallBounds = updatesList.Select(u => u.Item1.Bounds).Aggregate(Rectangle.Union);

                using (var tempBitmap = (Bitmap)_pyramid.ReadImage(overallBounds))
                {
                    using (var regionLockedBitmap = LockedBitmap.CreateReadWrite(tempBitmap))
                    {
                        foreach (var up in updatesList)
                        {
                            var imageRegion = up.Item1;

                            var regionValue = up.Item2;

                            // Region bounds are in pyramid coordinates, but the temp bitmap starts
                            // at the union's corner; for regions at (100,50) and (120,80) the
                            // union starts at (100,50), so each region is translated by (-100,-50)
                            // and the first one lands at (0,0).
                            var upperLeftCornerOfOverallBounds = Size.Empty - new Size(overallBounds.Location);
                            var adjustedRegion = imageRegion.Translate(upperLeftCornerOfOverallBounds);

                            UpdateTempImage(regionLockedBitmap, adjustedRegion, regionValue);
                        }
                    }

                    // This runs only after the LockedBitmap's using block has closed, so all
                    // subclass edits are finished before the image is drawn back.
                    _pyramid.DrawImage(tempBitmap, overallBounds);
                }
            }
        }

        private static ImagePyramid CreatePyramid(string pyramidLocation, ImagePyramid.PyramidParameters pyramidParameters, PyramidType pyramidType, PyramidImageCache pyramidImageCache)
        {
            ITileImageProvider tileImageProvider;
            // Grayscale pyramids use the shared 8-bit cache; every other pyramid type uses the
            // shared 32-bit one.
            if (pyramidType == PyramidType.GrayScaleAdditive)
            {
                tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(pyramidLocation, "data"), pyramidParameters.TileSize, pyramidParameters.FilePathTemplate,
                                                        pyramidImageCache.SharedTileImageCache8B, false);
            }
            else
            {
                tileImageProvider = new PerseusTileImageProvider(Path.Combine(pyramidLocation, "data"), pyramidParameters.TileSize, pyramidParameters.FilePathTemplate,
                                                    pyramidImageCache.SharedTileImageCache32B, false);
            }

            var imagePyramid = new ImagePyramid(pyramidParameters.TileSize, pyramidParameters.ImagePos, pyramidParameters.ImageSize, pyramidParameters.Step, tileImageProvider)
            {
                PhysicalSize = pyramidParameters.PhysicalSize,
                PixelSize = pyramidParameters.PixelSize
            };

            WritePyramidParameters(pyramidLocation, imagePyramid);
            return imagePyramid;
        }

        public static ImagePyramid.PyramidParameters GetPyramidParameters(string pyramidLocation)
        {
            using (CultureBlock.UseInvariantCulture())
            {
                var pyramidParameters = ImagePyramid.ReadDefinitionFile(pyramidLocation);
                return pyramidParameters;
            }
        }

        private static void WritePyramidParameters(string pyramidLocation, ImagePyramid imagePyramid)
        {
            using (CultureBlock.UseInvariantCulture())
            {
                imagePyramid.WriteDefinitionFiles(pyramidLocation);
            }
        }
    }
}
