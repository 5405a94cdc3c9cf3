/*
 * Provides an image layer whose 32-bit ARGB bitmap is created and filled transparent only on first
 * request, then kept. GetBitmap and GetLockedBitmap share one lock object with double-checked
 * creation, and the write-only locked view wraps the lazily created bitmap, so asking for it also
 * creates the bitmap. Unlock releases that view, and Dispose unlocks before disposing the bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// A bitmap which is only instantiated when it is needed, but then is then stored in memory
    /// debatable benefit, but can be worthwhile when different sources are being linearly blended
    /// and all become transparent
    /// </summary>
    internal class DelayCreatedImageLayer : IImageLayer, IDisposable
    {
        private readonly Size _size;
        private LockedBitmap _lockedBitmap;
        private Bitmap _bitmap;
        private readonly object _lockObj = new object();

        public DelayCreatedImageLayer(Size size)
        {
            _size = size;
        }

        public Bitmap GetBitmap()
        {
            // The outer check skips the lock once the bitmap exists; the inner check stops two
            // threads that both passed it from each creating a bitmap.
            if (_bitmap == null)
            {
                lock (_lockObj)
                {
                    if (_bitmap == null)
                    {
                        _bitmap = new Bitmap(_size.Width, _size.Height, PixelFormat.Format32bppArgb);
                        // Unwritten pixels stay see-through, so a layer that is never drawn on
                        // blends as fully transparent.
                        _bitmap.SetAllPixels(Color.Transparent);
                    }
                }
            }

            return _bitmap;
        }

        public LockedBitmap GetLockedBitmap()
        {
            if (_lockedBitmap == null)
            {
                lock (_lockObj)
                {
                    if (_lockedBitmap == null)
                    {
                        // GetBitmap takes the same lock again on this thread; C# locks are
                        // reentrant, so this does not deadlock.
                        _lockedBitmap = LockedBitmap.CreateWriteOnly(GetBitmap());
                    }
                }
            }
            return _lockedBitmap;
        }
        public void Unlock()
        {
            if (_lockedBitmap != null)
            {
                _lockedBitmap.Dispose();
                // Clearing the field lets a later GetLockedBitmap lock the bitmap afresh.
                _lockedBitmap = null;
            }
        }
        public void Dispose()
        {
            Unlock();
            _bitmap?.Dispose();
        }

        /// <summary>
        /// Reports only whether the bitmap was created, not whether it is currently locked.
        /// </summary>
        public bool IsLoaded()
        {
            return _bitmap != null;
        }
    }
}
