/*
 * Projects a four-part composition into a square whose corners stand for the four components in
 * order: (0,0), (E,0), (E,E) and (0,E), where E is MaximumExtent. Each of the four cyclic triples
 * of components is placed in a unit right triangle, then rotated onto its own three corners of the
 * unit square. The four points are averaged, each weighted by its triple's sum, and the mean is
 * scaled by E. Triples that cannot be placed get zero weight; when all four are skipped, the
 * corner of the largest component is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener
{
    internal class FourCompositions : AbstractCompositionFlattenerBase
    {
        /// <summary>
        /// A point in the unit right triangle with corners (0,0), (1,0) and (1,1), plus the weight
        /// its triple adds to the mean. The Rotate methods move it onto the other three-corner sets
        /// of the unit square.
        /// </summary>
        private struct RightTriangleCoord
        {
            // Not required to be within the right triangle if rotated
            public double x, y;

            public double weight;

            public void Rotate270AndOffset()
            {
                var oldX = x;
                var oldY = y;

                // Maps (0,0) to (0,1), (1,0) to (0,0) and (1,1) to (1,0), the corners of the
                // fourth, first and second components.
                x = oldY;
                y = 1 - oldX;
            }

            public void Rotate180AndOffset()
            {
                // Maps (0,0), (1,0) and (1,1) to (1,1), (0,1) and (0,0), the corners of the third,
                // fourth and first components.
                x = 1 - x;
                y = 1 - y;
            }

            public void Rotate90AndOffset()
            {
                var oldX = x;
                var oldY = y;

                // Maps (0,0), (1,0) and (1,1) to (1,0), (1,1) and (0,1), the corners of the
                // second, third and fourth components.
                x = 1 - oldY;
                y = oldX;
            }

            public override string ToString()
            {
                return $"({x},{y}):{weight}";
            }
        }

        internal FourCompositions(int maximumExtent)
        {
            RequiredCompositionSize = 4;
            MaximumExtent = maximumExtent;
        }

        private static Triangle2D ReferenceRightTriangle =
            new Triangle2D(new[]
            {
                new Triangle2D.PointD(0, 0),
                new Triangle2D.PointD(1, 0),
                new Triangle2D.PointD(1, 1)
            });

        /// <summary>
        /// x is (b+c)/s and y is c/s, so (1,0,0) lands on (0,0), (0,1,0) on (1,0) and (0,0,1) on
        /// (1,1). The weight is the triple's sum, so a triple holding more of the composition pulls
        /// the mean harder.
        /// </summary>
        private static RightTriangleCoord FlattenToTriangle(double a, double b, double c)
        {
            var s = a + b + c;
            var zeroSum = s == 0;
            var zeroTriangle = (a * b == 0) && (b * c == 0) && (c * a == 0);

            // A triple is skipped, with a NaN position and zero weight, when its sum is zero or at
            // most one of its values is non-zero. The exception is a sum of exactly 1, which keeps
            // triples like (1,0,0) that sit exactly on a corner.
            if (s != 1 && (zeroSum || zeroTriangle))
            {
                return new RightTriangleCoord
                {
                    x = double.NaN,
                    y = double.NaN,
                    weight = 0
                };
            }

            return new RightTriangleCoord
            {
                x = (s - a) / s,
                y = (s - a - b) / s,
                weight = Math.Max(0, s)
            };
        }

        private static RightTriangleCoord ComputeWeightedMeanCoordinate(IEnumerable<RightTriangleCoord> coordinates)
        {
            var weightedMean = new RightTriangleCoord
            {
                x = 0,
                y = 0,
                weight = 0
            };

            foreach (var c3 in coordinates)
            {
                // Skipped triples carry NaN coordinates, and NaN times zero is still NaN, so they
                // must be left out rather than added with zero weight.
                if (c3.weight != 0) // Exact floating point comparison
                {
                    weightedMean.x += c3.x * c3.weight;
                    weightedMean.y += c3.y * c3.weight;

                    weightedMean.weight += c3.weight;
                }
            }

            // Reached only when some weight is non-zero. Math.Max keeps weights from going below
            // zero, so the total is then positive.
            weightedMean.x /= weightedMean.weight;
            weightedMean.y /= weightedMean.weight;

            return weightedMean;
        }

        protected override PointF FlattenCompositionImpl(IList<double> rawPoints)
        {
            var Sa = rawPoints[0];
            var Sb = rawPoints[1];
            var Sc = rawPoints[2];
            var Sd = rawPoints[3];
            // Each triple follows the square's corners in cyclic order. For {0.5, 0.5, 0, 0}, the
            // first and last triples both place at (0.5, 0) with weight 1 and the middle two are
            // skipped, so the mean scales to (50, 0) for extent 100.
            var t = new[]
            {
                FlattenToTriangle(Sa, Sb, Sc),
                FlattenToTriangle(Sb, Sc, Sd),
                FlattenToTriangle(Sc, Sd, Sa),
                FlattenToTriangle(Sd, Sa, Sb)
            };
            // Secondary triangles
            t[1].Rotate90AndOffset();
            // The rotations change the structs in place, which works because array elements are
            // variables; rotating a local copy would leave the array unchanged.
            t[2].Rotate180AndOffset();
            t[3].Rotate270AndOffset();

            // At most one non-zero component: every triangle is skipped, so use that component's corner.
            if (t.All(c => c.weight == 0))
            {
                // For {0.999, 0, 0, 0}, every triple has at most one non-zero value and a sum
                // other than 1, so all are skipped and index 0 gives corner (0,0).
                return GetVerticesImpl()[rawPoints.IndexOf(rawPoints.Max())];
            }

            var w = ComputeWeightedMeanCoordinate(t);

            var x = (float) (w.x * MaximumExtent);
            var y = (float) (w.y * MaximumExtent);

            return new PointF(x, y);
        }

        public override PointF ClampPointInsideArea(PointF p)
        {
            // Clamps each axis on its own to the range 0 to MaximumExtent, which covers the full
            // square.
            var x = Math.Max(0, Math.Min(p.X, MaximumExtent));
            var y = Math.Max(0, Math.Min(p.Y, MaximumExtent));
            return new PointF((float) x, (float) y);
        }

        protected override PointF[] GetVerticesImpl()
        {
            // The corner order matches both the index used in the all-skipped case and the species
            // order read by SpeciesDistance.
            return new[]
            {
                new PointF(0, 0),
                new PointF(MaximumExtent, 0),
                new PointF(MaximumExtent, MaximumExtent),
                new PointF(0, MaximumExtent)
            };
        }

        public override PointF CalculateMidpoint()
        {
            // Integer division: extent 100 gives (50, 50), and an odd extent such as 101 also
            // gives (50, 50).
            return new PointF(MaximumExtent / 2, MaximumExtent / 2);
        }
    }
}
