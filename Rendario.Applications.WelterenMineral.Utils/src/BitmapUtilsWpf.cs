/*
 * Loads WPF bitmaps from disk and reads single grey pixels from them; LoadFromFile decodes the
 * whole image before its file stream closes, and GetPixelGrayLevel accepts only 8-bit grey
 * sources.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Utility classes for working with bitmap image types
    /// </summary>
    public static class BitmapUtilsWpf
    {
        /// <summary>
        /// OnLoad caching makes EndInit decode all pixels at once, so the image stays usable after
        /// the using block closes the file; PreservePixelFormat keeps the file's own pixel format
        /// instead of converting it.
        /// </summary>
        public static BitmapImage LoadFromFile(string path)
        {
            BitmapImage bmp = new BitmapImage();
            using (var fs = File.OpenRead(path))
            {
 
                bmp.BeginInit();
                bmp.StreamSource = fs;
                bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
            }
            return bmp;
        }


        /// <summary>
        /// Throws unless the source is Gray8, then copies a 1x1 rectangle at the point; with one
        /// byte per pixel and width 1, a stride of 1 covers the row.
        /// </summary>
        public static byte GetPixelGrayLevel(this System.Windows.Media.Imaging.BitmapSource bitmap,System.Drawing.Point point)
        {
            if (bitmap.Format != PixelFormats.Gray8)
            {
                throw new InvalidOperationException($"Cannot get the 8 bit gray level from an image with format:{bitmap.Format}");
            }
            const int stride = 1;
            byte[] bytes = new byte[1];
            var rect = new Int32Rect(point.X, point.Y, 1, 1);
            bitmap.CopyPixels(rect, bytes, stride, 0);
            return bytes[0];
        }
  
    }
}
