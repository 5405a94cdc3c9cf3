/*
 * Builds point-in-region tests for compositional ranges from their corner points: two points give
 * an interval on the X axis and three a triangle. Four give a rectangle when
 * RectCompositionalRange accepts them or a general quadrilateral otherwise, and null input or any
 * other count gives no test. Four-point shapes share constructor checks in
 * FourPointCompositionalRangeBase, which rejects bad counts, identical points and fully degenerate
 * sets, and records the first collinear triple it finds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public static class CompositionalRangeFactory
    {
        /// <summary>
        /// Callers must handle null; CompositionalFlattenEngine treats it as the point not being in
        /// the range.
        /// </summary>
        public static IHitTest Create(ICompositionalRange compositionalRange)
        {
            if (compositionalRange == null)
            {
                return null;
            }
            
            if (compositionalRange.Points == null)
            {
                return null;
            }

            switch (compositionalRange.Points.Count)
            {
                case 2:
                    return new LinearCompositionalRange(compositionalRange.Points);
                case 3:
                    return new TriCompositionalRange(compositionalRange.Points, true);
                case 4:
                    if (!RectCompositionalRange.CanCreate(compositionalRange.Points, out var reason))
                    {
                        return new QuadCompositionalRange(compositionalRange.Points);
                    }
                    return new RectCompositionalRange(compositionalRange.Points);
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Contains nothing: every point tests false.
    /// </summary>
    class EmptyCompositionalRange : IHitTest
    {
        public bool Contains(float x, float y)
        {
            return false;
        }
    }

    public abstract class FourPointCompositionalRangeBase : IHitTest
    {
        public bool AreThreePointsColinear { get; }
        protected List<PointF> ColinearVertices { get;  }
        public abstract bool Contains(float x, float y);

        public IList<PointF> Vertices { get; }

        /// <summary>
        /// Returns rather than throws, so the constructor decides; null means the list passed.
        /// Checks run null, empty, then count.
        /// </summary>
        public static Exception ThrowIfNullOrEmptyOrNot4(IList<PointF> points)
        {
            if (points == null)
            {
                return new ArgumentNullException(nameof(points), "Vertices cannot be null");
            }

            if (points.Any() == false)
            {
                return new ArgumentException("Points cannot be empty", nameof(points));
            }

            if (points.Count != 4)
            {
                return new ArgumentOutOfRangeException(nameof(points), "Must have exactly 4 points");
            }

            return null;
        }

        /// <summary>
        /// Needs at least one point. Returns null at the first point differing from the first one,
        /// so the error comes only when every point matches it, including a one-point list.
        /// </summary>
        public static Exception ThrowIfAllIdentical(IList<PointF> points)
        {
            var first = points[0].X;
            var second = points[0].Y;

            foreach (var point in points.Skip(1))
            {
                if (point.X != first || point.Y != second)
                {
                    return null;
                }
            }
            return new ArgumentException("All points are identical", nameof(points));
        }

        /// <summary>
        /// Drops each point in turn and asks TriCompositionalRange whether the remaining three are
        /// degenerate. Only when all four triples are degenerate is it an error; otherwise the
        /// first degenerate triple, if any, is reported through the out parameters.
        /// </summary>
        public static Exception ThrowIfAllPointsColinear(IList<PointF> points, 
            out bool threePointsColinear, 
            out List<PointF> colinearPoints)
        {
            var colinear = points.SelectWithIndex((_, i) =>
            {
                var remaining = points.Where((p, idx) => idx != i).ToList();
                var tri = new TriCompositionalRange(remaining, false);

                return Tuple.Create(tri.IsDegenerate, remaining);
            }).ToList();

            if (colinear.All(b => b.Item1))
            {
                threePointsColinear = true;
                colinearPoints = null;
                return new ArgumentException("Three of the Four points are colinear - cannot create a quad", nameof(points));
            }
            var grp = colinear.FirstOrDefault(p => p.Item1);
            if (grp != null)
            {
                threePointsColinear = grp.Item1;
                colinearPoints = grp.Item2;
            }
            else
            {
                threePointsColinear = false;
                colinearPoints = null;
            }
            return null;
        }

        /// <summary>
        /// Order matters: the count check runs first so the later checks can index four points. The
        /// caller's list itself is kept as Vertices.
        /// </summary>
        protected FourPointCompositionalRangeBase(IList<PointF> points)
        {
            var ex = ThrowIfNullOrEmptyOrNot4(points);
            if (ex != null)
            {
                throw ex;
            }

            ex = ThrowIfAllIdentical(points);
            if (ex != null)
            {
                throw ex;
            }

            ex = ThrowIfAllPointsColinear(points, out var areThreeColinear, out var colinearPoints);
            if (ex != null)
            {
                throw ex;
            }

            ColinearVertices = colinearPoints;
            AreThreePointsColinear = areThreeColinear;
            Vertices = points;
        }
    }

    /// <summary>
    /// Half-open interval [first X, second X) on the line y = 0, so a shared boundary belongs to
    /// the upper range: with ranges (0,40) and (40,100), a value of 40 falls in the second.
    /// </summary>
    public class LinearCompositionalRange : IHitTest
    {
        private float _lowerBoundInclusive;
        private float _upperBoundExclusive;

        public LinearCompositionalRange(IList<PointF> points)
        {
            if (points.Count != 2)
            {
                throw new ArgumentException("The list of points must be only 2", nameof(points));
            }

            if (points[0].Y != 0 || points[1].Y != 0)
            {
                throw new ArgumentException($"The Y value for both points must be 0 - you supplied {points[0].Y} and {points[1].Y}");
            }

            if (points[0].X == points[1].X)
            {
                throw new ArgumentException("There is no range defined as the range is 0");
            }

            _lowerBoundInclusive = points[0].X;
            _upperBoundExclusive = points[1].X;

            // Widening an upper bound of exactly 100 to 100.01 lets a value of 100 fall inside the
            // last range.
            if (_upperBoundExclusive == 100)
            {
                _upperBoundExclusive = 100.01f;
            }
        }

        public virtual bool Contains(float x, float y)
        {
            // Points off the X axis throw instead of returning false, so callers must only test
            // one-dimensional positions.
            if (y != 0)
            {
                throw new ArgumentOutOfRangeException($"The y value must be 0 - you supplied {y}");
            }
            return x >= _lowerBoundInclusive && x < _upperBoundExclusive;
        }
    }
}
