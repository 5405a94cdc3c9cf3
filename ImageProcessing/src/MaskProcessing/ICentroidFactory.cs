using System;
using System.Drawing;
using Rendario.Applications.WelterenMineral.Utils.Geometry;

namespace ImageProcessing.MaskProcessing
{
    /// <summary>
    /// Finds representative points of grains: inside the mask, or from the outline's moments.
    /// </summary>
    public interface ICentroidFactory
    {
        Point FindInteriorCentroid(byte[,,] mask, byte[,,] bse, Size grainSize);

        Point FindInteriorCentroid_WithOffset(byte[,,] mask, byte[,,] bse, Size grainSize, Point offset);

        Tuple<PointF, RectangleLong> FindCentroidFromPerimeter(Point[] perimeter);
    }
}
