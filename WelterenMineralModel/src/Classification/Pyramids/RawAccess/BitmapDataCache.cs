/*
 * Keeps a bitmap together with its locked pixel data so that single bytes can be read straight
 * from memory. Disposing it unlocks and disposes the bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess
{
    public class BitmapDataCache : IDisposable
    {
        public Bitmap Bitmap { get; private set; }
        public BitmapData BitmapData { get; private set; }

        public BitmapDataCache(Bitmap bitmap, BitmapData bitmapData)
        {
            this.Bitmap = bitmap;
            this.BitmapData = bitmapData;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The bits are unlocked before the bitmap is disposed. The finalizer passes
                    // false, so it does neither.
                    Bitmap.UnlockBits(BitmapData);
                    Bitmap.Dispose();
                }

                disposedValue = true;
            }
        }

        ~BitmapDataCache()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe byte GetPixel(Point position)
        {
            var ptr = (byte*)BitmapData.Scan0;
            // One byte is read per pixel, at X plus Y rows of Stride bytes: (5, 2) with a stride
            // of 1024 reads byte 2053.
            return ptr[position.X + position.Y * BitmapData.Stride];
        }
        #endregion
    }
}
