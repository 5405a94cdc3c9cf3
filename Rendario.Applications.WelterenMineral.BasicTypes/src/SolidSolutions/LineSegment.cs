/*
 * Stores a segment by its end points and by the coefficients of its infinite line, A·x + B·y = C.
 * It uses them to find where two lines meet and whether a point falls within the segment's span.
 * Both constructors go through Initialise, which rejects a zero-length segment before Solve
 * derives A, B and C, so every instance has a defined line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public class LineSegment
    {
        public double A { get; private set; }
        public double B { get; private set; }
        public double C { get; private set; }
        public double X1 { get; private set; }
        public double X2 { get; private set; }
        public double Y1 { get; private set; }
        public double Y2 { get; private set; }

        public LineSegment(double x1, double y1, double x2, double y2)
        {
            Initialise(x1, y1, x2, y2);
        }

        /// <summary>
        /// Exactly two points are read, the first as the start and the second as the end.
        /// </summary>
        public LineSegment(IList<PointF> points)
        {
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points), "Points cannot be null");
            }

            if (points.Count != 2)
            {
                throw new ArgumentOutOfRangeException(nameof(points), "Points should contain 2 elements in the array");
            }

            Initialise(points[0], points[1]);
        }

        private void Initialise(PointF p1, PointF p2)
        {
            Initialise(p1.X, p1.Y, p2.X, p2.Y);
        }

        private void Initialise(double x1, double y1, double x2, double y2)
        {
            X1 = x1;
            X2 = x2;
            Y1 = y1;
            Y2 = y2;

            // The comparison is exact, so points that differ by even the smallest amount are
            // accepted.
            if ((X1 == X2) && (Y1 == Y2))
            {
                throw new ArgumentException($"Does not form a line segment because coordinates are identical ({x1},{y1})-({x2},{y2})");
            }

            Solve();
        }

        private void Solve()
        {
            // For (0,0)-(2,2): A = 2, B = -2 and C = 0, so the line is 2x - 2y = 0, that is y = x.
            A = Y2 - Y1;
            B = X1 - X2;
            C = (A * X1) + (B * Y1);
        }

        public bool Intersects(LineSegment otherLine, out double x, out double y)
        {
            var a1 = this.A;
            var b1 = this.B;
            var c1 = this.C;

            var a2 = otherLine.A;
            var b2 = otherLine.B;
            var c2 = otherLine.C;

            // Cramer's rule: a zero determinant means the lines are parallel or the same, so there
            // is no single crossing point.
            var det = (a1 * b2) - (a2 * b1);
            if (det == 0)
            {
                x = double.NaN;
                y = double.NaN;
                return false;
            }

            // For y = x from (0,0)-(2,2) and the line through (0,2)-(2,0) (A = -2, B = -2, C =
            // -4), det is -8 and the crossing is (1, 1).
            x = ((b2 * c1) - (b1 * c2)) / det;
            y = ((a1 * c2) - (a2 * c1)) / det;

            return true;
        }

        public bool IntersetsWithinSegment(LineSegment otherLine)
        {
            if (!Intersects(otherLine, out var x, out var y))
            {
                return false;
            }

            // The crossing is checked against this segment's span only; otherLine's end points are
            // not consulted.
            return IsPointInLineRange(x, y);
        }

        public bool IsPointInLineRange(double x, double y)
        {
            // An inclusive bounding-box test that works in either direction of travel. It does not
            // check that the point is on the line, so it fits points already known to lie on it,
            // such as those from Intersects.
            var insideRange = ((x >= X1 && x <= X2) || (x >= X2 && x <= X1)) &&
                              ((y >= Y1 && y <= Y2) || (y >= Y2 && y <= Y1));

            return insideRange;
        }
    }
}
