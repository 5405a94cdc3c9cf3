/*
 * Hit-tests an axis-aligned rectangle given by four corners. CanCreate reports, without throwing,
 * whether the list has four points that are not all the same. It also checks that each step
 * between consecutive corners, including last back to first, is purely horizontal or vertical. The
 * constructor runs that check after the base constructor and keeps the smallest and largest x and
 * y, so Contains is an inclusive box test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    // Warning! Does not support complex shapes
    public class RectCompositionalRange : FourPointCompositionalRangeBase
    {
        private readonly float _minX;
        private readonly float _minY;
        private readonly float _maxX;
        private readonly float _maxY;

        public static bool CanCreate(IList<PointF> points, out string errorMessage)
        {
            // These helpers hand back an exception instead of throwing it, so its message can be
            // returned as errorMessage.
            var ex = ThrowIfNullOrEmptyOrNot4(points);
            if (ex != null)
            {
                errorMessage = ex.Message;
                return false;
            }

            ex = ThrowIfAllIdentical(points);
            if (ex != null)
            {
                errorMessage = ex.Message;
                return false;
            }

            errorMessage = null;
            for (var pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                var nextPointIndex = (pointIndex + 1) % points.Count;
                // A step passes when the two points share Y (a horizontal step) or share X (a
                // vertical one), and a repeated point passes both. (0,0), (2,0), (2,1), (0,1)
                // passes, while a step from (0,0) to (2,1) fails.
                var xMatches = (points[nextPointIndex].Y == points[pointIndex].Y);
                var yMatches = (points[nextPointIndex].X == points[pointIndex].X);

                if (!xMatches && !yMatches)
                {
                    errorMessage =
                        $"Point[{pointIndex}] to [{nextPointIndex}] should be a vertical or horizontal step. It's ({points[pointIndex].X},{points[pointIndex].Y}) - ({points[nextPointIndex].X},{points[nextPointIndex].Y})";
                    return false;
                }
            }
            return true;
        }

        public RectCompositionalRange(IList<PointF> points) : base(points)
        {
            if (!CanCreate(points, out var msg))
            {
                throw new ArgumentException(msg, nameof(points));
            }

            // Only the extremes are kept, so Contains uses the bounding box of the four corners.
            _minX = points.Select(p => p.X).Min();
            _minY = points.Select(p => p.Y).Min();
            _maxX = points.Select(p => p.X).Max();
            _maxY = points.Select(p => p.Y).Max();
        }

        public override bool Contains(float x, float y)
        {
            // Edges count as inside: for corners spanning (0,0) to (2,1), both (2,1) and (0,0.5)
            // are contained.
            return (x >= _minX && y >= _minY && x <= _maxX && y <= _maxY);
        }
    }
}
