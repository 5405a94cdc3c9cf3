// Stand-in for Emgu.CV.Mat (Emgu.CV is not served): wraps an OpenCvSharp Mat.
using System;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Mat : IInputOutputArray, IDisposable
    {
        private OpenCvSharp.Mat _mat;

        // An image whose pixels this Mat shows; held so its pinned array stays alive while the Mat is used.
        private readonly object _owner;

        public Mat()
        {
            _mat = new OpenCvSharp.Mat();
        }

        internal Mat(OpenCvSharp.Mat mat, object owner = null)
        {
            _mat = mat;
            _owner = owner;
        }

        public int Width => _mat.Cols;

        public int Height => _mat.Rows;

        public System.Drawing.Size Size => new System.Drawing.Size(_mat.Cols, _mat.Rows);

        public DepthType Depth => _mat.Empty() ? DepthType.Default : (DepthType)_mat.Depth();

        public int NumberOfChannels => _mat.Channels();

        public bool IsEmpty => _mat.Empty();

        internal OpenCvSharp.Mat CvMat => _mat;

        public CvArray GetInputArray() => new CvArray(_mat, false);

        /// <summary>
        /// A Mat over an image's pixels is written in place (converted to its type); a Mat of its own takes the
        /// result as it is.
        /// </summary>
        public void SetOutput(OpenCvSharp.Mat result)
        {
            if (_owner != null)
            {
                result.ConvertTo(_mat, _mat.Type());
                result.Dispose();
                return;
            }

            if (!ReferenceEquals(result, _mat))
            {
                _mat.Dispose();
                _mat = result;
            }
        }

        public void ConvertTo(IOutputArray m, DepthType rtype, double alpha = 1, double beta = 0)
        {
            var result = new OpenCvSharp.Mat();
            _mat.ConvertTo(result, OpenCvSharp.MatType.MakeType((int)rtype, _mat.Channels()), alpha, beta);
            m.SetOutput(result);
        }

        /// <summary>A new image with this Mat's pixels converted to the image's depth (saturating).</summary>
        public Image<TColor, TDepth> ToImage<TColor, TDepth>(bool tryShareData = false)
            where TColor : struct, IColor
            where TDepth : new()
        {
            var image = new Image<TColor, TDepth>(Width, Height);
            image.CopyFrom(_mat);
            return image;
        }

        public void Save(string fileName)
        {
            OpenCvSharp.Cv2.ImWrite(fileName, _mat);
        }

        public void Dispose()
        {
            if (_owner == null)
            {
                _mat.Dispose();
            }
        }
    }

    /// <summary>Spatial moments of a contour.</summary>
    public class Moments : IDisposable
    {
        internal Moments(OpenCvSharp.Moments moments)
        {
            M00 = moments.M00;
            M10 = moments.M10;
            M01 = moments.M01;
            M11 = moments.M11;
            M20 = moments.M20;
            M02 = moments.M02;
        }

        public double M00 { get; }
        public double M10 { get; }
        public double M01 { get; }
        public double M11 { get; }
        public double M20 { get; }
        public double M02 { get; }

        public void Dispose()
        {
        }
    }
}
