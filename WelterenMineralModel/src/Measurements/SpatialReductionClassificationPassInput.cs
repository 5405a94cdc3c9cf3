/*
 * Keeps a pixel mask over the image, starting all true, for each solid solution that the mineral
 * database marks for spatial reduction. GetDisallowedSolidSolutions reports every marked solid
 * solution whose mask is still true at a coordinate. AddSolidSolutionAtPixel clears that solid
 * solution's mask within a disc of rangeInMicrons around the pixel. A marked solid solution is
 * therefore disallowed everywhere until it is added at some pixel, and is then allowed only within
 * range of such pixels. Unmarked solid solutions have no mask and are never reported.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements
{
    public class SpatialReductionClassificationPassInput : ISpatialReductionClassificationPassInput
    {
        private readonly MicronsPerPixel _micronsPerPixel;

        /// <summary>
        /// A mask for each disallowed solid solution. The layer on which xray points exist get set to false.
        /// </summary>
        private readonly IDictionary<SolidSolutionName, IArray2D<bool>> _disallowedMineralPositions =
            new Dictionary<SolidSolutionName, IArray2D<bool>>();

        private Size _size;
        private readonly double _rangeInMicrons;
        private readonly HashSet<SolidSolutionName> _spatialReductionMineralEntries;

        /// <param name="rangeInMicrons">radius of circle within which minerals cannot be the same</param>
        public SpatialReductionClassificationPassInput(IMineralDatabase mineralDatabase,
                                                       Size size,
                                                       MicronsPerPixel micronsPerPixel,
                                                       double rangeInMicrons)
        {
            // A positive scale and range are needed because PixelsInRange divides by the microns
            // per pixel and squares the range for its distance test.
            Trace.Assert(micronsPerPixel != null && micronsPerPixel.Value > 0);
            Trace.Assert(rangeInMicrons > 0);

            _micronsPerPixel = micronsPerPixel;
            _size = size;
            _rangeInMicrons = rangeInMicrons;
            _spatialReductionMineralEntries = mineralDatabase.SolidSolutionNamesForSpatialReduction;
            // Only database names in the spatial-reduction set get a mask. Each mask starts true
            // at every pixel, meaning disallowed everywhere.
            foreach (var solidSolutionEntryName in mineralDatabase.SolidSolutionNames)
            {
                if (NeedsSpatialReduction(solidSolutionEntryName))
                {
                    var array = new Array2DImpl<bool>(size.Width, size.Height);
                    array.SetAll(true);
                    _disallowedMineralPositions[solidSolutionEntryName] = array;
                }
            }

        }
        private bool NeedsSpatialReduction(SolidSolutionName solidSolutionEntryName)
        {
            return _spatialReductionMineralEntries.Contains(solidSolutionEntryName);
        }

        public IEnumerable<SolidSolutionName> GetDisallowedSolidSolutions(Point xrayCoordinate)
        {
            // The query runs lazily, so it reflects the masks as they are when the result is
            // enumerated, not when the method is called.
            return _disallowedMineralPositions
                .Where(layer => layer.Value[xrayCoordinate.X, xrayCoordinate.Y])
                .Select(layer => layer.Key);
        }


        public void AddSolidSolutionAtPixel(IXRayPosition pixel, SolidSolutionName solidSolution)
        {
            // Solid solutions without a mask are ignored. For masked ones, every pixel within
            // range becomes allowed.
            if (_disallowedMineralPositions.TryGetValue(solidSolution, out var pixelIsFalseForThisMineral))
            {
                var pixelCoordinate = pixel.XRayCoordinate;
                foreach (var locationInRange in PixelsInRange(pixelCoordinate))
                {
                    pixelIsFalseForThisMineral[locationInRange.X, locationInRange.Y] = false;
                }
            }
        }

        private IEnumerable<Point> PixelsInRange(Point centre)
        {
            // The range is truncated to whole pixels. A 5 micron range at 2 microns per pixel
            // gives 2, so the search box spans 5 by 5 pixels before clipping, and no integer
            // offset within range can lie outside it.
            int pixelRange = (int)(_rangeInMicrons / _micronsPerPixel.Value);

            // The box is clipped to the image so that mask indices stay in bounds.
            int leftmostPixel = System.Math.Max(0, centre.X - pixelRange);
            int rightmostPixel = System.Math.Min(_size.Width - 1, centre.X + pixelRange);
            int topmostPixel = System.Math.Max(0, centre.Y - pixelRange);
            int bottommostPixel = System.Math.Min(_size.Height - 1, centre.Y + pixelRange);

            double rangeInMicronsSquared = _rangeInMicrons * _rangeInMicrons;
            double micronsPerPixelSquared = _micronsPerPixel.Value * _micronsPerPixel.Value;

            for (int x = leftmostPixel; x <= rightmostPixel; x++)
            {
                for (int y = topmostPixel; y <= bottommostPixel; y++)
                {
                    var differenceFromCentreX = x - centre.X;
                    var differenceFromCentreY = y - centre.Y;

                    // Keeps pixels whose distance from the centre in microns is at most the range,
                    // with a tiny tolerance so exact boundary points count. With 5 microns at 2
                    // per pixel, offset (2,1) gives 5 × 4 − 25 = −5 and is kept, while (2,2) gives
                    // 32 − 25 = 7 and is dropped.
                    if ((differenceFromCentreX * differenceFromCentreX
                        + differenceFromCentreY * differenceFromCentreY) * micronsPerPixelSquared
                        - rangeInMicronsSquared < 1e-10)
                        yield return new Point(x, y);
                }
            }
        }
    }
}
