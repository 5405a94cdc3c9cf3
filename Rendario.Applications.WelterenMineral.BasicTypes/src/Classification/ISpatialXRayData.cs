using System.Drawing;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// X-ray data laid out over the image, with access by pixel position.
    /// </summary>
    public interface  ISpatialXRayData 
    {
        long TotalSpectraStored { get; }
        /// <summary>
        /// The SEM the X-ray data was measured on.
        /// </summary>
        string SemType { get; }
        /// <summary>
        /// Returns the spectrum measured at exactly this point.
        /// </summary>
        ISpectrum GetSpectrumAtExactPoint(Point point);
        /// <summary>
        /// Returns the spectrum that stands for this point and gives, through the out parameter,
        /// where it was measured.
        /// </summary>
        ISpectrum GetSpectrumRepresentingPoint(Point point, out Point xrayPosition);
        /// <summary>
        /// As above, also giving the particle the point lies in and the measured point's id.
        /// </summary>
        ISpectrum GetSpectrumRepresentingPoint(Point point, out Point xrayPosition, out System.Guid? parentParticleId, out System.Guid? measuredPointId);
        /// <summary>
        /// Check this before reading a spectrum at the point.
        /// </summary>
        bool IsDataAvailableAt(Point point);
        PixelClassification GetClassificationResultAtPoint(Point point);
    }

    /// <summary>
    /// The returned Owned wrapper must be disposed to release its lifetime scope.
    /// </summary>
    public delegate Owned<ISpatialXRayData> SpatialXRayDataFactory();
}
