/*
 * Holds the pyramid tiling defaults and three shared tile bitmap caches, all built once from app
 * settings. Each setting overrides its hard-coded default only when it is present and non-empty,
 * and a value that fails to parse throws from the constructor. The tile size is settled first
 * because all three caches are created with it, and each cache is then allocated to full capacity.
 */
using Rendario.Applications.Common;

using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public class PyramidImageCache : IPyramidImageCache
    {
        /// <summary>
        /// These defaults apply when the matching app setting is absent or empty; because they are
        /// readonly, only the constructor can change them.
        /// </summary>
        private readonly Size _defaultPyramidTileSize = new Size(1024, 1024);
        private readonly int _defaultPyramidStep = 2;
        private readonly bool _permitShadersOnUIThread = true;
        private readonly int _defaultNewPyramidIndependentCacheSizeMB = 150;

        public TileBitmapCache SharedTileImageCache8B { get; private set; }
        public TileBitmapCache SharedTileImageCache32B { get; private set; }
        public TileBitmapCache SharedCompoundTileImageCache { get; private set; }

        public Size DefaultPyramidTileSize => _defaultPyramidTileSize;

        public int DefaultPyramidStep => _defaultPyramidStep;

        public bool PermitShadersOnUIThread => _permitShadersOnUIThread;

        public int DefaultNewPyramidIndependentCacheSizeMB => _defaultNewPyramidIndependentCacheSizeMB;


        public PyramidImageCache()
        {
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultPyramidTileSize"]))
            {
                // A single number gives a square tile, so a value of 512 yields 512 by 512.
                var tileSize = Int32.Parse(ConfigurationManager.AppSettings["DefaultPyramidTileSize"]);
                _defaultPyramidTileSize = new Size(tileSize, tileSize);
            }

            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultPyramidStep"]))
                _defaultPyramidStep = int.Parse(ConfigurationManager.AppSettings["DefaultPyramidStep"]);

            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["PyramidCacheSize8"]))
            {
                // The setting is in megabytes; 1024L makes the product a long, so 3000 MB gives
                // 3,145,728,000 bytes rather than overflowing int, whose maximum is 2,147,483,647.
                var cacheSize8 = int.Parse(ConfigurationManager.AppSettings["PyramidCacheSize8"]);
                SharedTileImageCache8B = new TileBitmapCache(DefaultPyramidTileSize.Width, DefaultPyramidTileSize.Height,
                                                            PixelFormat.Format8bppIndexed, cacheSize8 * 1024L * 1024);
            }
            else
            {
                // With no size setting, the capacity argument is left out and TileBitmapCache's
                // own default applies.
                SharedTileImageCache8B = new TileBitmapCache(DefaultPyramidTileSize.Width, DefaultPyramidTileSize.Height, PixelFormat.Format8bppIndexed);
            }

            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["PyramidCacheSize32"]))
            {
                var cacheSize32 = int.Parse(ConfigurationManager.AppSettings["PyramidCacheSize32"]);
                SharedTileImageCache32B = new TileBitmapCache(DefaultPyramidTileSize.Width, DefaultPyramidTileSize.Height, PixelFormat.Format32bppArgb, cacheSize32 * 1024L * 1024);
            }
            else
            {
                SharedTileImageCache32B = new TileBitmapCache(DefaultPyramidTileSize.Width, DefaultPyramidTileSize.Height, PixelFormat.Format32bppArgb);
            }

            // The compound cache uses 32-bit ARGB like the 32-bit cache, but it is sized by its
            // own setting.
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["CompoundPyramidCacheSize"]))
            {
                var compoundCacheSize = int.Parse(ConfigurationManager.AppSettings["CompoundPyramidCacheSize"]);
                SharedCompoundTileImageCache = new TileBitmapCache(DefaultPyramidTileSize.Width, DefaultPyramidTileSize.Height, PixelFormat.Format32bppArgb, compoundCacheSize * 1024L * 1024);
            }
            else
            {
                SharedCompoundTileImageCache = new TileBitmapCache(DefaultPyramidTileSize.Width, DefaultPyramidTileSize.Height, PixelFormat.Format32bppArgb);
            }

            // bool.Parse accepts true or false in any letter case; any other text throws.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PermitShadersOnUIThread"]))
                _permitShadersOnUIThread = bool.Parse(ConfigurationManager.AppSettings["PermitShadersOnUIThread"]);

            // This value is only stored and exposed here, in megabytes; none of the caches in this
            // class uses it.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultNewPyramidIndependentCacheSize"]))
                _defaultNewPyramidIndependentCacheSizeMB = int.Parse(ConfigurationManager.AppSettings["DefaultNewPyramidIndependentCacheSize"]);
			
			// Allocate caches
			SharedTileImageCache8B.AllocateFullCapacity();
			SharedTileImageCache32B.AllocateFullCapacity();
			SharedCompoundTileImageCache.AllocateFullCapacity();         
        }

        /// <summary>
        /// Passes Clear on to each of the three shared caches, which the constructor always
        /// creates.
        /// </summary>
        public void Clear()
        {
            SharedTileImageCache8B?.Clear();

            SharedTileImageCache32B?.Clear();

            SharedCompoundTileImageCache?.Clear();
        }
    }
}
