// Stand-in for the WPF imaging types of PresentationCore (System.Windows.Media.Imaging) that part 005 (MLWS.WebService)
// calls: BitmapImage loads an image file or stream, BitmapFrame wraps it, TiffBitmapEncoder writes it as TIFF.
// The work is done with System.Drawing, which Mono provides.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        Default = 0,
        OnDemand = 0,
        OnLoad = 1,
        None = 2
    }

    public abstract class BitmapSource
    {
        internal Bitmap Bitmap { get; set; }

        public int PixelWidth => Bitmap?.Width ?? 0;

        public int PixelHeight => Bitmap?.Height ?? 0;
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource ?? throw new ArgumentNullException(nameof(uriSource));
            EndInit();
        }

        public Uri UriSource { get; set; }

        public Stream StreamSource { get; set; }

        public BitmapCacheOption CacheOption { get; set; }

        public void BeginInit()
        {
        }

        /// <summary>
        /// Reads every pixel now, from the stream or from the file the URI names.
        /// </summary>
        public void EndInit()
        {
            if (StreamSource != null)
            {
                using (var image = Image.FromStream(StreamSource))
                {
                    Bitmap = new Bitmap(image);
                }
            }
            else if (UriSource != null)
            {
                var path = UriSource.IsAbsoluteUri ? UriSource.LocalPath : UriSource.OriginalString;
                using (var image = Image.FromFile(path))
                {
                    Bitmap = new Bitmap(image);
                }
            }
            else
            {
                throw new InvalidOperationException("Property 'UriSource' or property 'StreamSource' must be set.");
            }
        }
    }

    public sealed class BitmapFrame : BitmapSource
    {
        private BitmapFrame(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public static BitmapFrame Create(BitmapSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            return new BitmapFrame(source.Bitmap);
        }
    }

    public abstract class BitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; set; } = new List<BitmapFrame>();

        internal abstract ImageFormat Format { get; }

        /// <summary>
        /// Writes the first frame (the encoders the code uses hold one).
        /// </summary>
        public void Save(Stream stream)
        {
            if (Frames.Count == 0)
            {
                throw new NotSupportedException("Cannot save an encoder without frames.");
            }

            Frames[0].Bitmap.Save(stream, Format);
        }
    }

    public sealed class TiffBitmapEncoder : BitmapEncoder
    {
        internal override ImageFormat Format => ImageFormat.Tiff;
    }
}
