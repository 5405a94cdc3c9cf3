using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// A bitmap held locked in memory for fast pixel access; disposing it unlocks the bitmap.
    /// Works on 8-bit indexed images (palette indices) and 24/32-bit colour images (BGR(A) bytes).
    /// </summary>
    public sealed class LockedBitmap : IDisposable
    {
        private readonly Bitmap _bitmap;
        private BitmapData _data;
        private readonly int _bytesPerPixel;

        private LockedBitmap(Bitmap bitmap, ImageLockMode mode)
        {
            _bitmap = bitmap;
            _data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode, bitmap.PixelFormat);
            _bytesPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            Width = bitmap.Width;
            Height = bitmap.Height;
        }

        public static LockedBitmap CreateReadonly(Bitmap bitmap) => new LockedBitmap(bitmap, ImageLockMode.ReadOnly);

        public static LockedBitmap CreateWriteOnly(Bitmap bitmap) => new LockedBitmap(bitmap, ImageLockMode.WriteOnly);

        public static LockedBitmap CreateReadWrite(Bitmap bitmap) => new LockedBitmap(bitmap, ImageLockMode.ReadWrite);

        public int Width { get; }

        public int Height { get; }

        public int Stride => _data.Stride;

        public PixelFormat PixelFormat => _data.PixelFormat;

        /// <summary>
        /// Byte offset of pixel (x, y) in the locked data.
        /// </summary>
        public int PixelOffset(int x, int y) => y * _data.Stride + x * _bytesPerPixel;

        /// <summary>
        /// The byte at the offset: the palette index of an 8-bit indexed image.
        /// </summary>
        public unsafe byte GetPixelIndex(int offset) => ((byte*)_data.Scan0)[offset];

        public unsafe void SetPixelIndex(int offset, byte index) => ((byte*)_data.Scan0)[offset] = index;

        public unsafe void SetPixel(int x, int y, byte r, byte g, byte b, byte a)
        {
            var p = (byte*)_data.Scan0 + PixelOffset(x, y);
            if (_bytesPerPixel == 1)
            {
                *p = (byte)Math.Round(0.299 * r + 0.587 * g + 0.114 * b);
                return;
            }
            p[0] = b;
            p[1] = g;
            p[2] = r;
            if (_bytesPerPixel == 4)
                p[3] = a;
        }

        /// <summary>
        /// Colours every pixel of the rectangle (clipped to the image).
        /// </summary>
        public void SetRegion(Rectangle region, Color colour)
        {
            region.Intersect(new Rectangle(0, 0, Width, Height));
            for (var y = region.Top; y < region.Bottom; y++)
                for (var x = region.Left; x < region.Right; x++)
                    SetPixel(x, y, colour.R, colour.G, colour.B, colour.A);
        }

        /// <summary>
        /// Colours the pixels of the rectangle whose mask entry [y, x, 0] is non-zero.
        /// </summary>
        public void SetRegion(Rectangle bounds, byte[,,] mask, Color colour)
        {
            ForMaskedPixels(bounds, mask, (x, y) => SetPixel(x, y, colour.R, colour.G, colour.B, colour.A));
        }

        /// <summary>
        /// Sets the palette index of the pixels of the rectangle whose mask entry is non-zero.
        /// </summary>
        public void SetRegion(Rectangle bounds, byte[,,] mask, byte paletteIndex)
        {
            ForMaskedPixels(bounds, mask, (x, y) => SetPixelIndex(PixelOffset(x, y), paletteIndex));
        }

        private void ForMaskedPixels(Rectangle bounds, byte[,,] mask, Action<int, int> set)
        {
            for (var my = 0; my < bounds.Height; my++)
            {
                var y = bounds.Y + my;
                if (y < 0 || y >= Height)
                    continue;
                for (var mx = 0; mx < bounds.Width; mx++)
                {
                    var x = bounds.X + mx;
                    if (x < 0 || x >= Width || mask[my, mx, 0] == 0)
                        continue;
                    set(x, y);
                }
            }
        }

        /// <summary>
        /// A new bitmap holding a copy of the current pixels (and palette).
        /// </summary>
        public Bitmap Clone()
        {
            var copy = new Bitmap(Width, Height, _data.PixelFormat);
            if ((_data.PixelFormat & PixelFormat.Indexed) != 0)
                copy.Palette = _bitmap.Palette;
            var target = copy.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, _data.PixelFormat);
            try
            {
                var row = new byte[Math.Min(_data.Stride, target.Stride)];
                for (var y = 0; y < Height; y++)
                {
                    Marshal.Copy(_data.Scan0 + y * _data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, target.Scan0 + y * target.Stride, row.Length);
                }
            }
            finally
            {
                copy.UnlockBits(target);
            }
            return copy;
        }

        public void Dispose()
        {
            if (_data != null)
            {
                _bitmap.UnlockBits(_data);
                _data = null;
            }
        }
    }
}
