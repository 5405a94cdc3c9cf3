using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using System.Drawing;

namespace WelterenMineralModel.Measurements.Maps
{
    /// <summary>
    /// A strategy providing x-ray location points, that implement the IXRayLocationStrategy interface, are used to determine
    /// the placement of XRay on the beam map.
    /// </summary>
    public interface IXRayLocationStrategy
    {
        /// <summary>
        /// excludeCoordinate returns true for points to skip; the spacing is a double, so it may be
        /// a fractional number of pixels.
        /// </summary>
        IEnumerable<XRayLocationStrategyResult> CalculateXRayCoordinates(Size fieldSizePixels, double xRaySpacingPixels, Func<Point, bool> excludeCoordinate);
    }
}
