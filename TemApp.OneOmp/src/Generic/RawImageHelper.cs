using System;
using System.IO;
using Rendario.Imaging;

namespace TemApp.OneOmp.Generic
{
    /// <summary>
    /// Copies and conversions of raw images the image sets and the acquisition use.
    /// </summary>
    public static class RawImageHelper
    {
        /// <summary>A copy of the image, or null for none.</summary>
        public static RawImage SafeClone(RawImage image) => image?.Clone();

        /// <summary>Replaces a 32-bit unsigned image by its 16-bit conversion; other images stay.</summary>
        public static void ConvertTo16BitsIfNeeded(ref RawImage image)
        {
            if (image == null || image.Descriptor.Bits != 32 || image.Descriptor.Encoding != RawImage.Encoding.UNSIGNED)
                return;
            var converted = image.ConvertUnsignedIntToUnsignedShort();
            image.Dispose();
            image = converted;
        }
    }

    public static class Helper
    {
        /// <summary>Whether another process holds the file open for writing (so it can not be opened for exclusive read).</summary>
        public static bool IsFileLocked(string file)
        {
            try
            {
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
