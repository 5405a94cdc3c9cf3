// Stand-in for Emgu.CV's IInputArray/IOutputArray (Emgu.CV is not served): how an image or a Mat is handed to OpenCvSharp.
using System;

namespace Emgu.CV
{
    /// <summary>Something OpenCV reads: gives an OpenCvSharp Mat over the current pixels (an image's region of interest).</summary>
    public interface IInputArray
    {
        CvArray GetInputArray();
    }

    /// <summary>Something OpenCV writes: takes a computed result into its own storage.</summary>
    public interface IOutputArray : IInputArray
    {
        void SetOutput(OpenCvSharp.Mat result);
    }

    /// <summary>Something OpenCV changes in place; the Mat from GetInputArray is the live storage.</summary>
    public interface IInputOutputArray : IOutputArray
    {
    }

    /// <summary>A Mat lent to one call; disposes it afterwards only when it was made for that call.</summary>
    public sealed class CvArray : IDisposable
    {
        private readonly bool _owned;

        internal CvArray(OpenCvSharp.Mat mat, bool owned)
        {
            Mat = mat;
            _owned = owned;
        }

        public OpenCvSharp.Mat Mat { get; }

        public void Dispose()
        {
            if (_owned)
            {
                Mat.Dispose();
            }
        }
    }
}
