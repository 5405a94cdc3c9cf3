/*
 * Merges several outlines into one. JoinPerimeters shifts all points so the combined bounds start
 * at (0, 0). When the bounding area exceeds MaximumImagePixelCount, it shrinks the points by
 * powers of two. It then draws and traces, scales back up and shifts back. Scaling back cannot
 * restore detail lost in shrinking, so the result for large inputs lies on a grid of 1/factor
 * pixels.
 */
namespace ImageProcessing.ParticleProcessing
{
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Emgu.CV.Structure;
    using Emgu.CV.Util;
    using ImageProcessing.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    /// <summary>
    /// Joins several fragment outlines into one outer outline by drawing them onto an image
    /// and tracing the external contour.
    /// </summary>
    public class PerimeterMerge : IPerimeterMerge
    {
        /// <summary>
        /// Cap on width × height of the drawing image. With the default int.MaxValue, shrinking
        /// happens only when that product would exceed an int.
        /// </summary>
        public int MaximumImagePixelCount
        {
            get; set;
        } = int.MaxValue;

        public Point[] JoinPerimeters(ICollection<Point[]> particleFragmentPerimeters)
        {
            // An empty collection throws, and a single outline is returned as is without any
            // drawing.
            if (!particleFragmentPerimeters.Any())
            {
                throw new ArgumentException("At least 2 arrays of points are required to perform this action.");
            }
            
            if (particleFragmentPerimeters.Count == 1)
            {
                return particleFragmentPerimeters.First();
            }

            // Inclusive bounds over every point of every outline.
            var rawBounds = GetBounds(particleFragmentPerimeters);

            int xShift = rawBounds.X;
            int yShift = rawBounds.Y;

            var translatedPoints = TranslatePerimeterToOrigin(particleFragmentPerimeters, rawBounds);

            Rectangle perimeterBounds = new Rectangle(0, 0, rawBounds.Width, rawBounds.Height);

            double downscaleFactor = 1.0;
            // Overflow-free integer form of width * height > MaximumImagePixelCount. For example,
            // 3000 × 2000 with a cap of 1,000,000 gives 3000 > 500, so shrinking is needed; the
            // factor is 0.25, going through 1500 × 1000 and then 750 × 500.
            bool rescalingRequired = perimeterBounds.Width > MaximumImagePixelCount / perimeterBounds.Height;
            if (rescalingRequired)
            {
                downscaleFactor = CalculateDownscaleFactor(perimeterBounds.Width, perimeterBounds.Height);

                translatedPoints = translatedPoints
                    .Select(perim => ScalePerimeter(perim, downscaleFactor))
                    .ToList();

                // Recomputed because rounding changes the extent; the minimum stays at 0 because 0
                // scales to 0.
                perimeterBounds = GetBounds(translatedPoints);
            }
            
            var mergedPointsRelative = MergePerimeters(perimeterBounds, translatedPoints);

            if (rescalingRequired)
            {
                // the upscale factor is the reciprocal of the downscale factor
                double upscaleFactor = 1.0 / downscaleFactor;

                mergedPointsRelative = ScalePerimeter(mergedPointsRelative, upscaleFactor);
            }

            // Translate points back to original empirical positions.
            return mergedPointsRelative.Translate(xShift, yShift);
        }

        /// <summary>
        /// Halves both sides until width * height fits under MaximumImagePixelCount; for example two
        /// halvings give a factor of 0.25.
        /// </summary>
        private double CalculateDownscaleFactor(int width, int height)
        {
            double result = 1.0;
            int divisor = 2;
            // Math.Max keeps the division valid once repeated halving drives height to 0.
            while (width > MaximumImagePixelCount / Math.Max(height, 1))
            {
                width /= divisor;
                height /= divisor;
                result /= divisor;
            }

            return result;
        }

        private Point[] MergePerimeters(Rectangle perimeterBounds, List<Point[]> perimeters)
        {
            using (var image = CreateImageFromPerimeters(perimeterBounds, perimeters))
            {
                return FindPerimeterFromImage(image);
            }
        }

        private Image<Gray, byte> CreateImageFromPerimeters(Rectangle perimeterBounds, List<Point[]> perimeters)
        {
            // One pixel larger than the inclusive bounds in each direction.
            var image = new Image<Gray, byte>(perimeterBounds.Width + 1, perimeterBounds.Height + 1);
            var grayPixelValue = new Gray(255);

            foreach (var perimeter in perimeters)
            {
                // Each outline is drawn as the closed line through its points, not filled, so an
                // outline given by its corners only (as this class returns) still touches the
                // outlines next to it.
                using (var outline = new VectorOfPoint(perimeter))
                using (var outlines = new VectorOfVectorOfPoint(outline))
                {
                    CvInvoke.DrawContours(image, outlines, 0, grayPixelValue.MCvScalar);
                }
            }

            return image;
        }

        private Point[] FindPerimeterFromImage(Image<Gray, byte> image)
        {
            using (var contours = new VectorOfVectorOfPoint())
            {
                CvInvoke.FindContours(image, contours, null, RetrType.External, ChainApproxMethod.ChainApproxSimple);

                // Only the first external contour is returned; if the drawn outlines form separate
                // shapes, the others are left out.
                return (contours[0].ToArray());
            }
        }

        /// <summary>
        /// Overwrites the passed array's points with scaled ones, then removes duplicates made by
        /// rounding. For example, at factor 0.25, (1, 0) and (2, 0) both become (0, 0), since
        /// Math.Round sends 0.5 to the even value 0. Distinct keeps first occurrences in order.
        /// </summary>
        private Point[] ScalePerimeter(Point[] perimeter, double scalingFactor)
        {
            for (int i = 0; i < perimeter.Length; i++)
            {
                perimeter[i] = ScalePoint(perimeter[i], scalingFactor);
            }

            var resultPerimeter = perimeter.Distinct().ToArray();
            return resultPerimeter;
        }

        private Point ScalePoint(Point originalPoint, double scalingFactor)
        {
            int targetX = (int)Math.Round(originalPoint.X * scalingFactor);
            int targetY = (int)Math.Round(originalPoint.Y * scalingFactor);
            var resultPoint = new Point(targetX, targetY);
            return resultPoint;
        }

        private List<Point[]> TranslatePerimeterToOrigin(IEnumerable<Point[]> points, Rectangle perimeterBounds)
        {
            return points
                .Select(perimeter => perimeter.Translate(-perimeterBounds.X, -perimeterBounds.Y))
                .ToList();
        }

        private Rectangle GetBounds(IEnumerable<IEnumerable<Point>> points)
        {
            int minX = int.MaxValue,
                minY = int.MaxValue, 
                maxX = int.MinValue,
                maxY = int.MinValue;

            foreach (var pointList in points)
            {
                foreach (var point in pointList)
                {
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                }
            }

            // Sizes count pixels inclusively, so a single point gives a 1 × 1 rectangle.
            var width = maxX - minX + 1;
            var height = maxY - minY + 1;

            return new Rectangle(minX, minY, width, height);
        }
    }
}
