/*
 * Tests whether a point lies in a four-cornered area by splitting it into two triangles and
 * checking each. When the base reports three corners in a line, the area becomes a single triangle
 * spanning the outer two of those corners and the fourth corner, with an empty second half.
 * Otherwise, a quadrilateral whose opposite edges cross is rejected. The shape is cut along
 * whichever diagonal lies inside it, so a shape with one inward-pointing corner is handled as well
 * as a convex one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    // Warning! Does not support complex shapes
    public class QuadCompositionalRange : FourPointCompositionalRangeBase
    {
        /// <summary>
        /// The two halves of the area; Contains succeeds if either holds the point.
        /// </summary>
        private readonly IHitTest _t1;
        private readonly IHitTest _t2;

        public QuadCompositionalRange(IList<PointF> points) : base(points)
        {
            // Checked first because a corner lying on a straight edge would give a triangle with
            // no area.
            if (AreThreePointsColinear)
            {
                _t1 = CreateEquivalentTriangle(points, ColinearVertices);
                _t2 = new EmptyCompositionalRange();
                return;
            }

            // Throws if two non-adjacent edges cross; only then is splitting along an interior
            // diagonal into two triangles valid. Diagonal 0-2 is interior when points 1 and 3 lie
            // on opposite sides of it, otherwise diagonal 1-3 is used.
            TestIfEdgesIntersect(points);
            // For the square (0,0), (1,0), (1,1), (0,1), corners 1 and 3 give Cross values -1 and
            // 1 about diagonal 0-2, so the product is negative and that diagonal is used. A zero
            // product falls through to the other diagonal.
            if (Cross(points[0], points[2], points[1]) * Cross(points[0], points[2], points[3]) < 0)
            {
                _t1 = new TriCompositionalRange(new[] {points[0], points[1], points[2]});
                _t2 = new TriCompositionalRange(new[] {points[2], points[3], points[0]});
            }
            else
            {
                _t1 = new TriCompositionalRange(new[] {points[1], points[2], points[3]});
                _t2 = new TriCompositionalRange(new[] {points[3], points[0], points[1]});
            }
        }

        /// <summary>
        /// The z component of the cross product of o→a and o→b. It is positive when b lies left of
        /// the direction o→a, negative when right and zero when in line; for o (0,0), a (1,0), b
        /// (0,1) it is 1.
        /// </summary>
        private static float Cross(PointF o, PointF a, PointF b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>
        /// Picks the lowest x, breaking ties by lowest y, and the highest x, breaking ties by
        /// highest y, so the ends of a vertical run are still found. For (1,3), (1,1), (1,2) it
        /// returns (1,1) and (1,3).
        /// </summary>
        public static Tuple<PointF, PointF> FindMinMaxPoints(IEnumerable<PointF> points)
        {
            if ((points == null) || (!points.Any()))
            {
                throw new ArgumentException();
            }

            var minPoint = points.First();
            var maxPoint = points.First();

            foreach (var p in points.Skip(1))
            {
                if (p.X < minPoint.X)
                {
                    minPoint = p;
                }
                else if (p.X == minPoint.X)
                {
                    if (p.Y < minPoint.Y)
                    {
                        minPoint = p;
                    }
                }

                if (p.X > maxPoint.X)
                {
                    maxPoint = p;
                }
                else if (p.X == maxPoint.X)
                {
                    if (p.Y > maxPoint.Y)
                    {
                        maxPoint = p;
                    }
                }
            }

            return Tuple.Create(minPoint, maxPoint);
        }

        public static TriCompositionalRange CreateEquivalentTriangle(IList<PointF> points, List<PointF> colinearPoints)
        {
            if ((points == null) || (colinearPoints == null) || (points.Count != 4) || (colinearPoints.Count != 3))
            {
                throw new ArgumentException();
            }

            var minMax = FindMinMaxPoints(colinearPoints);
            var minPoint = minMax.Item1;
            var maxPoint = minMax.Item2;
            // Single throws unless exactly one distinct point of points is absent from
            // colinearPoints, for example when the fourth point repeats a colinear one.
            var singleOtherPoint = points.Except(colinearPoints).Single();

            // The middle colinear point is dropped because it lies on the edge between the two
            // ends.
            return new TriCompositionalRange(new[] {minPoint, maxPoint, singleOtherPoint});
        }

        private void TestIfEdgesIntersect(IList<PointF> points)
        {
            var lineSegments = points.SelectWithIndex((p, i) =>
                {
                    // Edge i runs from corner i to the next, and edge 3 closes back to corner 0;
                    // consecutive equal corners make LineSegment throw here.
                    var p2 = points[(i + 1) % 4];
                    var line = new LineSegment(new[] {p, p2});
                    return line;
                })
                .ToList();

            // Of the six edge pairs, the neighbours (0,1), (1,2), (2,3) and the wrap pair (0,3)
            // share a corner and are ignored, so only the opposite pairs (0,2) and (1,3) can
            // throw.
            for (var q0 = 0; q0 < 3; q0++)
            {
                for (var q1 = q0 + 1; q1 < 4; q1++)
                {
                    if (lineSegments[q0].IntersetsWithinSegment(lineSegments[q1])) 
                    {
                        if (q1 != q0 + 1)
                        {
                            if ((q0 != 0) || (q1 != 3))
                            {
                                throw new NotSupportedException(
                                    "The quadrilateral shape is degenerate because two edges intersect each other");
                            }
                        }
                    }
                }
            }
        }

        public override bool Contains(float x, float y)
        {
            // Short-circuits: _t2 is asked only when _t1 reports no hit.
            return _t1.Contains(x, y) || _t2.Contains(x, y);
        }
    }
}
