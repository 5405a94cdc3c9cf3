/*
 * Answers whether the X-ray data has a spectrum representing a given point, keeping only the null
 * test and discarding the out point.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using Utils;

    public static class SpatialXRayDataExtensions
    {
        public static bool IsDataAvailableRepresenting(this ISpatialXRayData spatialXRayData, Point point)
        {
            Point p;
            return spatialXRayData.GetSpectrumRepresentingPoint(point, out p) != null;
        }
    }
}
