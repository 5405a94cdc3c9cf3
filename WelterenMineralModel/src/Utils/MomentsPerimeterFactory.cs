using System;
using System.Drawing;
using System.Linq;
using Welteren.Math;

namespace Rendario.Applications.WelterenMineral.Utils.Geometry
{
    /// <summary>
    /// The centroid of a closed pixel perimeter from its polygon moments, and distances from a point to perimeter pixels.
    /// </summary>
    public static class MomentsPerimeterFactory
    {
        /// <summary>
        /// The centroid (m10/m00, m01/m00) of the polygon the perimeter points outline; a perimeter that encloses no area
        /// (a single pixel or a line) gives the mean of its points.
        /// </summary>
        public static PointDouble ComputeCentroid(Point[] perimeter)
        {
            double m00 = 0, m10 = 0, m01 = 0;
            for (var i = 0; i < perimeter.Length; i++)
            {
                var a = perimeter[i];
                var b = perimeter[(i + 1) % perimeter.Length];
                double cross = (double)a.X * b.Y - (double)b.X * a.Y;
                m00 += cross;
                m10 += (a.X + b.X) * cross;
                m01 += (a.Y + b.Y) * cross;
            }

            if (Math.Abs(m00) < double.Epsilon)
            {
                return new PointDouble { X = perimeter.Average(p => p.X), Y = perimeter.Average(p => p.Y) };
            }

            return new PointDouble { X = m10 / (3 * m00), Y = m01 / (3 * m00) };
        }

        /// <summary>
        /// The distance from the point to the nearest of the given pixels.
        /// </summary>
        public static double ComputeDistanceFromPoints(this PointDouble point, Point[] points)
        {
            return points.Min(p => Math.Sqrt((p.X - point.X) * (p.X - point.X) + (p.Y - point.Y) * (p.Y - point.Y)));
        }
    }
}
