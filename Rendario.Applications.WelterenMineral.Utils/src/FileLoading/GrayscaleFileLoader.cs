/*
 * Loads a grayscale image file with OpenCV at its own bit depth and exposes it as 8-bit data. Data
 * converts once and caches the pixel array, ToBitmap converts afresh on each call, and Save writes
 * a TIFF with a gray palette; Dispose releases the OpenCV image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Rendario.Applications.WelterenMineral.Utils.FileLoading
{
    public class GrayscaleFileLoader : IDisposable
    {
        private Mat _image;
        private byte[,,] _data;
        private readonly object _lock;

        public GrayscaleFileLoader(string filename)
        {
            _lock = new object();
            // AnyDepth keeps 16-bit pixels as 16-bit instead of reducing them to 8 bits on load.
            _image = CvInvoke.Imread(filename, ImreadModes.AnyDepth);
        }

        public void Dispose()
        {
            if (_image != null)
                _image.Dispose();
        }

        public int Width => _image?.Width ?? 0;

        public int Height => _image?.Height ?? 0;

        public DepthType Depth => _image?.Depth ?? DepthType.Cv8U;

        public byte[,,] Data
        {
            get
            {
                if (_image == null)
                    return new byte[0, 0, 0];

                if (_data == null)
                {
                    lock (_lock)
                    {
                        if (_data == null)
                        {
                            // Computed at most once under the lock; the array is indexed [row,
                            // column, channel] with a single channel.
                            _data = GetData();
                        }
                    }
                }
                return _data;
            }
        }

        public Bitmap ToBitmap()
        {
            using (var eightBitImage = Get8BitImage())
            {
                return eightBitImage.ToBitmap();
            }
        }

        public void Save(String filename)
        {
            using (var bitmap = ToBitmap())
            {
                ColorPalette pal = bitmap.Palette;
                Color[] entries = pal.Entries;
                // Fills all 256 palette entries with a gray ramp mapping i to (i, i, i). The
                // palette is assigned back because the property returns a copy.
                for (int i = 0; i < 256; i++)
                {
                    entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = pal;
                bitmap.Save(filename, ImageFormat.Tiff);
            }
        }

        private Image<Gray, Byte> Get8BitImage()
        {
            // 16-bit values are divided by 256, so 51200 becomes 200; any other depth converts at
            // scale 1, where values above 255 saturate to 255.
            double scale = Depth == DepthType.Cv16U ? 1.0/256 : 1;
            Image<Gray, Byte> eightBit = new Image<Gray, Byte>(_image.Size);
            _image.ConvertTo(eightBit, DepthType.Cv8U, scale);
            return eightBit;
        }

        private byte[,,] GetData()
        {
            using (var eightBit = Get8BitImage())
            {
                return eightBit.Data;
            }
        }

    }
}
