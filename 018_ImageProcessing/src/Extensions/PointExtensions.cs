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
    }
}
