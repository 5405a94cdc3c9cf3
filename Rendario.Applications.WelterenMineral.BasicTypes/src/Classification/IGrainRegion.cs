using System;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// An area of pixels equally classified (in terms of compositional range) by the spatial reduction.
    /// </summary>
    /// This class is disposable, so the user of it must explicitly call dispose to release non managed memory.
    public interface IGrainRegion : IContiguousPixelData<byte>, IDisposable
    {
        /// <summary>
        /// Bounds of the region in image coordinates.
        /// </summary>
        Rectangle Bounds { get; }
    }
}
