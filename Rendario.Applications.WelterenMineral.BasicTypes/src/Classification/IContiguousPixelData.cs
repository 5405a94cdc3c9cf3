using System;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// Describes access to a matrix of pixels.
    /// </summary>
    public interface IContiguousPixelData<T> : IPixelData<T>, IDisposable where T : struct
    {
        /// <summary>
        /// Distance between the starts of successive rows in the buffer; it can be larger than
        /// Width.
        /// </summary>
        int ScanlineStride { get; }

        /// <summary>
        /// Offset of pixel (0,0) within the buffer.
        /// </summary>
        int TopLeftPixelOffset { get; }

        T[,,] Pixels { get; }
    }
}
