using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common
{
    /// <summary>
    /// The size and shape measures of one outline: its convex hull, its longest axis (the largest
    /// distance across the hull), and the diameter and minor axis of the circle and the ellipse of
    /// the same area.
    /// </summary>
    public class SizeMetricsBase
    {
        public SizeMetricsBase(PointF[] convexHull, LengthMicrons longAxis, LengthMicrons equivalentCircleDiameter, LengthMicrons equivalentEllipseMinorAxis)
        {
            ConvexHull = convexHull;
            LongAxis = longAxis;
            EquivalentCircleDiameter = equivalentCircleDiameter;
            EquivalentEllipseMinorAxis = equivalentEllipseMinorAxis;
        }

        /// <summary>The hull's corners in pixels, anticlockwise.</summary>
        public PointF[] ConvexHull { get; }

        public LengthMicrons LongAxis { get; }

        public LengthMicrons EquivalentCircleDiameter { get; }

        /// <summary>The minor axis of the ellipse whose major axis is the long axis and whose area is the outline's.</summary>
        public LengthMicrons EquivalentEllipseMinorAxis { get; }
    }
}

namespace ImageProcessing
{
    public static class SizeMetricsCalculator
    {
        public static SizeMetricsBase CalculateSizeMetrics(MicronsPerPixel micronsPerPixel, Point[] perimeter, AreaMicronsSquared area)
        {
            var hull = ConvexHull(perimeter ?? new Point[0]);
            double longestPixels = 0;
            for (var i = 0; i < hull.Length; i++)
                for (var j = i + 1; j < hull.Length; j++)
                    longestPixels = Math.Max(longestPixels, Math.Sqrt(Square(hull[i].X - hull[j].X) + Square(hull[i].Y - hull[j].Y)));

            var longAxis = longestPixels * micronsPerPixel.Value;
            var circleDiameter = 2 * Math.Sqrt(area.Value / Math.PI);
            var ellipseMinorAxis = longAxis > 0 ? 4 * area.Value / (Math.PI * longAxis) : 0;
            return new SizeMetricsBase(hull, LengthMicrons.Create(longAxis), LengthMicrons.Create(circleDiameter), LengthMicrons.Create(ellipseMinorAxis));
        }

        private static double Square(double d) => d * d;

        private static double Cross(PointF o, PointF a, PointF b) => (a.X - o.X) * (double)(b.Y - o.Y) - (a.Y - o.Y) * (double)(b.X - o.X);

        /// <summary>Andrew's monotone chain.</summary>
        private static PointF[] ConvexHull(IEnumerable<Point> points)
        {
            var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).Select(p => new PointF(p.X, p.Y)).ToArray();
            if (sorted.Length < 3)
                return sorted;

            var hull = new PointF[2 * sorted.Length];
            var k = 0;
            foreach (var p in sorted)
            {
                while (k >= 2 && Cross(hull[k - 2], hull[k - 1], p) <= 0) k--;
                hull[k++] = p;
            }
            for (int i = sorted.Length - 2, lower = k + 1; i >= 0; i--)
            {
                while (k >= lower && Cross(hull[k - 2], hull[k - 1], sorted[i]) <= 0) k--;
                hull[k++] = sorted[i];
            }
            return hull.Take(k - 1).ToArray();
        }
    }
}
