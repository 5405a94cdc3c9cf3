using System.Drawing;
using System.Linq;

namespace ImageProcessing.Extensions
{
    public static class PointExtensions
    {
        /// <summary>
        /// A new array with every point moved by (dx, dy).
        /// </summary>
        public static Point[] Translate(this Point[] points, int dx, int dy)
        {
            return points.Select(p => new Point(p.X + dx, p.Y + dy)).ToArray();
        }

        /// <summary>
        /// The length of the closed outline through the points in order, in pixels (the last point
        /// joins the first).
        /// </summary>
        public static double ContourLength(this Point[] points)
        {
            double length = 0;
            for (var i = 0; i < points.Length; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Length];
                length += System.Math.Sqrt((double)(a.X - b.X) * (a.X - b.X) + (double)(a.Y - b.Y) * (a.Y - b.Y));
            }
            return length;
        }
    }
}
