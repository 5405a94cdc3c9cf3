using System;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class MathEx
    {
        /// <summary>
        /// The value limited to the range min..max.
        /// </summary>
        public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;
            if (value.CompareTo(max) > 0)
                return max;
            return value;
        }

        /// <summary>
        /// True when the two values differ by no more than the tolerance.
        /// </summary>
        public static bool AlmostEquals(this double value, double other, double tolerance)
        {
            return Math.Abs(value - other) <= tolerance;
        }

        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        public static double DistanceFrom(this System.Drawing.PointF point, System.Drawing.PointF other)
        {
            var dx = point.X - other.X;
            var dy = point.Y - other.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Squared Euclidean distance between two pixel positions.
        /// </summary>
        public static long DistanceFromSquared(this System.Drawing.Point point, System.Drawing.Point other)
        {
            long dx = point.X - other.X;
            long dy = point.Y - other.Y;
            return dx * dx + dy * dy;
        }
    }
}
