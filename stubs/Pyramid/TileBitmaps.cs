// Part of the stand-in for Rendario.Common.Pyramid: raw pixel copies between tiles of one pixel format
// (8-bit indexed grey or 32-bit colour), which GDI+ cannot draw onto indexed bitmaps.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Common.Pyramid
{
    internal static class TileBitmaps
    {
        public static Bitmap Create(int width, int height, PixelFormat format)
        {
            var bitmap = new Bitmap(width, height, format);
            if (format == PixelFormat.Format8bppIndexed)
            {
                var palette = bitmap.Palette;
                for (var i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }
            // New bitmaps are not guaranteed to be cleared: start black (opaque for colour).
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            try
            {
                var row = new byte[data.Stride];
                if (format != PixelFormat.Format8bppIndexed)
                    for (var i = 3; i < row.Length; i += 4)
                        row[i] = 255;
                for (var y = 0; y < height; y++)
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        public static Bitmap CopyOf(Bitmap source)
        {
            var copy = Create(source.Width, source.Height, source.PixelFormat);
            Copy(source, new Rectangle(0, 0, source.Width, source.Height), copy, Point.Empty);
            return copy;
        }

        /// <summary>
        /// Copies the source rectangle to the target position (both bitmaps of the same format).
        /// </summary>
        public static void Copy(Bitmap source, Rectangle sourceRect, Bitmap target, Point targetPos)
        {
            if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
                return;
            var bytesPerPixel = Image.GetPixelFormatSize(source.PixelFormat) / 8;
            // Whole bitmaps are locked (Mono's GDI+ mishandles locks of part of an indexed bitmap).
            var s = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
            try
            {
                var t = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), ImageLockMode.ReadWrite, target.PixelFormat);
                try
                {
                    var row = new byte[sourceRect.Width * bytesPerPixel];
                    for (var y = 0; y < sourceRect.Height; y++)
                    {
                        Marshal.Copy(s.Scan0 + (sourceRect.Y + y) * s.Stride + sourceRect.X * bytesPerPixel, row, 0, row.Length);
                        Marshal.Copy(row, 0, t.Scan0 + (targetPos.Y + y) * t.Stride + targetPos.X * bytesPerPixel, row.Length);
                    }
                }
                finally
                {
                    target.UnlockBits(t);
                }
            }
            finally
            {
                source.UnlockBits(s);
            }
        }

        /// <summary>
        /// The bitmap in another format: grey levels from the luminance, or grey levels as colour.
        /// </summary>
        public static Bitmap Convert(Bitmap source, PixelFormat format)
        {
            var result = Create(source.Width, source.Height, format);
            var greyTarget = format == PixelFormat.Format8bppIndexed;
            var sourceIndexed = (source.PixelFormat & PixelFormat.Indexed) != 0;
            var palette = sourceIndexed ? source.Palette.Entries : null;
            var s = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly,
                                    sourceIndexed ? source.PixelFormat : PixelFormat.Format32bppArgb);
            var t = result.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.WriteOnly, format);
            try
            {
                var inRow = new byte[s.Stride];
                var outRow = new byte[t.Stride];
                for (var y = 0; y < source.Height; y++)
                {
                    Marshal.Copy(s.Scan0 + y * s.Stride, inRow, 0, inRow.Length);
                    for (var x = 0; x < source.Width; x++)
                    {
                        Color c;
                        if (sourceIndexed)
                        {
                            var index = source.PixelFormat == PixelFormat.Format8bppIndexed ? inRow[x] : (byte)0;
                            c = index < palette.Length ? palette[index] : Color.Black;
                        }
                        else
                        {
                            c = Color.FromArgb(inRow[x * 4 + 3], inRow[x * 4 + 2], inRow[x * 4 + 1], inRow[x * 4]);
                        }
                        if (greyTarget)
                        {
                            outRow[x] = (byte)Math.Round(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                        }
                        else
                        {
                            outRow[x * 4] = c.B;
                            outRow[x * 4 + 1] = c.G;
                            outRow[x * 4 + 2] = c.R;
                            outRow[x * 4 + 3] = c.A;
                        }
                    }
                    Marshal.Copy(outRow, 0, t.Scan0 + y * t.Stride, outRow.Length);
                }
            }
            finally
            {
                source.UnlockBits(s);
                result.UnlockBits(t);
            }
            return result;
        }

        /// <summary>
        /// Each block of step x step pixels becomes one pixel holding their average (per channel).
        /// </summary>
        public static Bitmap Shrink(Bitmap source, int step)
        {
            var width = (source.Width + step - 1) / step;
            var height = (source.Height + step - 1) / step;
            var result = Create(width, height, source.PixelFormat);
            var channels = Image.GetPixelFormatSize(source.PixelFormat) / 8;
            var s = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
            var t = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, source.PixelFormat);
            try
            {
                var pixels = new byte[s.Stride * source.Height];
                Marshal.Copy(s.Scan0, pixels, 0, pixels.Length);
                var outRow = new byte[t.Stride];
                var sums = new long[channels];
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        Array.Clear(sums, 0, channels);
                        var count = 0;
                        for (var dy = 0; dy < step && y * step + dy < source.Height; dy++)
                            for (var dx = 0; dx < step && x * step + dx < source.Width; dx++)
                            {
                                var offset = (y * step + dy) * s.Stride + (x * step + dx) * channels;
                                for (var ch = 0; ch < channels; ch++)
                                    sums[ch] += pixels[offset + ch];
                                count++;
                            }
                        for (var ch = 0; ch < channels; ch++)
                            outRow[x * channels + ch] = (byte)((sums[ch] + count / 2) / count);
                    }
                    Marshal.Copy(outRow, 0, t.Scan0 + y * t.Stride, outRow.Length);
                }
            }
            finally
            {
                source.UnlockBits(s);
                result.UnlockBits(t);
            }
            return result;
        }
    }
}
