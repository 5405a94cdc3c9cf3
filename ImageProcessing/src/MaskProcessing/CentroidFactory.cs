using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using System;
using System.Drawing;
using System.Linq;

namespace ImageProcessing.MaskProcessing
{
    public class CentroidFactory : ICentroidFactory
    {
        /// <summary>
        /// Returns the point deepest inside the part of the grain whose grey level is near the
        /// mean. The point is relative to the top-left corner of grainSize.
        /// </summary>
        public Point FindInteriorCentroid(byte[,,] mask, byte[,,] bse, Size grainSize)
        {
            using (var grainMask = new Image<Gray, byte>(mask))
            using (var webGLImageData = new Image<Gray, byte>(bse))
            using (var euclideanDistance = new Image<Gray, float>(grainSize))
            using (var dummyDepthFrame = new Image<Gray, int>(grainSize))
            {
                // We need to shift the grain mask to align with the proper region of bse data

                grainMask.ROI = new Rectangle(0, 0, grainSize.Width, grainSize.Height);
                // Both regions start at the origin, so the mask and bse data are expected to line
                // up at (0,0).
                webGLImageData.ROI = new Rectangle(0, 0, grainSize.Width, grainSize.Height);

                // Copy just ROI data into seperate image
                using (var roiBseData = webGLImageData.Copy(grainMask))
                {
                    // Keep only pixels within one standard deviation of the mean grey value.

                    roiBseData.AvgSdv(out var avg, out var sdv, grainMask);

                    // Holds the standard deviation despite its name. The band is the average ± one
                    // standard deviation, e.g. avg 120 and sdv 10 gives the band [110, 130).
                    var mean = sdv.V0;
                    // A standard deviation of 0 means the grey level is uniform, so no band is
                    // applied and the masked copy is used as it is.
                    if (mean > 0)
                    {
                        var lowerThreshold = avg.Intensity - mean;
                        var higherThreshold = avg.Intensity + mean;


                        // Inside the band becomes 255, everything else 0, which gives the distance
                        // transform a binary image.
                        ThresholdRange(roiBseData, lowerThreshold, higherThreshold, 255);

                    }

                    // Calculate the overlay image Euclidian distance
                    CvInvoke.DistanceTransform(roiBseData, euclideanDistance, dummyDepthFrame, DistType.L2, 3
                                             , DistLabelType.CComp);

                    // Interesting point which we want is located at returned maximum of the minMax function.
                    double minVal = 0;
                    double maxVal = 0;
                    var minLoc = new Point();
                    var maxLoc = new Point();

                    // Find that point
                    CvInvoke.MinMaxLoc(euclideanDistance, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                    // The maximum of the distance transform lies deepest inside the grain.
                    return maxLoc;
                }
            }
        }

        /// <summary>
        /// Same as FindInteriorCentroid, except the bse region starts at offset. The returned point
        /// is still relative to the grain, not to the bse image.
        /// </summary>
        public Point FindInteriorCentroid_WithOffset(byte[,,] mask, byte[,,] bse, Size grainSize, Point offset)
        {
            using (var grainMask = new Image<Gray, byte>(mask))
            using (var webGLImageData = new Image<Gray, byte>(bse))
            using (var euclideanDistance = new Image<Gray, float>(grainSize))
            using (var dummyDepthFrame = new Image<Gray, int>(grainSize))
            {
                // We need to shift the grain mask to align with the proper region of bse data
                grainMask.ROI = new Rectangle(0, 0, grainSize.Width, grainSize.Height);
                // The bse window is shifted by offset so the grain mask lines up with the grain's
                // place in the bse image.
                webGLImageData.ROI = new Rectangle(offset.X, offset.Y, grainSize.Width, grainSize.Height);

                // Copy just ROI data into seperate image
                using (var roiBseData = webGLImageData.Copy(grainMask))
                {
                    // Keep only pixels within one standard deviation of the mean grey value.

                    roiBseData.AvgSdv(out var avg, out var sdv, grainMask);

                    // Standard deviation, used as the half-width of the band around the average
                    // grey level.
                    var mean = sdv.V0;
                    if (mean > 0)
                    {
                        var lowerThreshold = avg.Intensity - mean;
                        var higherThreshold = avg.Intensity + mean;


                        ThresholdRange(roiBseData, lowerThreshold, higherThreshold, 255);

                    }

                    // Calculate the overlay image Euclidian distance
                    CvInvoke.DistanceTransform(roiBseData, euclideanDistance, dummyDepthFrame, DistType.L2, 3
                                             , DistLabelType.CComp);

                    // Interesting point which we want is located at returned maximum of the minMax function.
                    double minVal = 0;
                    double maxVal = 0;
                    var minLoc = new Point();
                    var maxLoc = new Point();

                    // Find that point
                    CvInvoke.MinMaxLoc(euclideanDistance, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                    // The maximum of the distance transform lies deepest inside the grain.
                    return maxLoc;
                }
            }
        }

        /// <summary>
        /// Replaces pixels in [lowerThreshold, higherThreshold) with newValue and all other pixels
        /// with 0. The upper bound is excluded.
        /// </summary>
        private void ThresholdRange(Image<Gray, byte> image, double lowerThreshold, double higherThreshold, byte newValue)
        {
            for (var row = 0; row < image.Height; row++)
            {
                for (var col = 0; col < image.Width; col++)
                {

                    var pixel = image.Data[row, col, 0];
                    // Either zero or higher
                    if (pixel >= lowerThreshold && pixel < higherThreshold)
                    {
                        image.Data[row, col, 0] = newValue;
                    }
                    else
                    {
                        image.Data[row, col, 0] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the centroid from contour moments together with the bounding box. Boxes only one
        /// pixel wide or high use the box centre instead.
        /// </summary>
        public Tuple<PointF, RectangleLong> FindCentroidFromPerimeter(Point[] perimeter)
        {
            // Taking moments and deriving the centroid
            var roi = GetBounds(perimeter);

            PointF centerPoint;
            // A contour one pixel wide or high has zero area, so M00 would be 0 and the division
            // below would not give a usable point.
            if (roi.Width > 1 && roi.Height > 1)
            {
	            using (var vectorOfPoint = new VectorOfPoint(perimeter))
	            using (new VectorOfVectorOfPoint(vectorOfPoint))
	            using (var moments = CvInvoke.Moments(vectorOfPoint, false))
	            {
		            // Centroid = (M10/M00, M01/M00), where M00 is the area enclosed by the
		            // contour.
		            var centerX = moments.M10 / moments.M00;
		            var centerY = moments.M01 / moments.M00;

		            centerPoint = new PointF((float) centerX, (float) centerY);
	            }
            }
            else
            {
	            // Integer division floors the half size, e.g. X 4, width 1 gives centre X 4.
	            centerPoint = new PointF(roi.X + roi.Width / 2, roi.Y + roi.Height / 2);
            }

            return Tuple.Create(centerPoint, roi);
        }

        /// <summary>
        /// Builds an inclusive bounding box from the extreme points. A null or empty perimeter
        /// gives an all-zero rectangle.
        /// </summary>
        private static RectangleLong GetBounds(Point[] perimeter)
        {

            if (perimeter == null || (!perimeter.Any()))
                return new RectangleLong(0, 0, 0, 0);

            // x1 and x2 hold the minimum X and minimum Y, and y1 and y2 hold the maximum X and
            // maximum Y. These names don't match what they hold.
            var x1 = long.MaxValue;
            var x2 = long.MaxValue;
            var y1 = long.MinValue;
            var y2 = long.MinValue;

            foreach (var p in perimeter)
            {
                x1 = Math.Min(x1, p.X);
                x2 = Math.Min(x2, p.Y);
                y1 = Math.Max(y1, p.X);
                y2 = Math.Max(y2, p.Y);
            }

            // Adding 1 makes the size inclusive, e.g. X from 3 to 7 gives width 5.
            var width = (y1 - x1) + 1;
            var height = (y2 - x2) + 1;

            // Create surface rectangle in bse for our enclosing surface
            return new RectangleLong(x1, x2, width, height);
        }
    }
}
