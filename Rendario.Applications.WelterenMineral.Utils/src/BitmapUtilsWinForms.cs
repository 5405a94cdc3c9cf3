/*
 * Creates an 8-bit indexed bitmap whose 256-entry palette runs from black to white, so that each
 * pixel byte is its own grey level; the bitmap is disposed if building the palette fails.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class BitmapUtilsWinForms
    {
        #region Bitmaps

        /// <summary>
        /// Create a new bitmap that is standard 8 bit greyscale
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        public static Bitmap Create8BitGreyscale(Size size)
        {
            // The indexed format stores one palette index per pixel, so the palette set below
            // decides what each byte value looks like.
            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format8bppIndexed);

            // Stays false until the bitmap is about to be returned, which lets the finally block
            // tell success apart from an exception.
            bool didGetOut = false;
            try
            {
                // The Palette getter hands back a copy, so its entries are edited here and then
                // written back by assigning Palette, or the change would be lost.
                var cp = bitmap.Palette;
                foreach (var i in Enumerable.Range(0, 256))
                    cp.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = cp;
                didGetOut = true;
                return bitmap;
            }
            finally
            {
                // On success the caller owns the bitmap and it must stay alive; only a failed
                // build disposes it.
                if (!didGetOut)
                {
                    bitmap.Dispose();
                }
            }
        }
        #endregion

    }
}
