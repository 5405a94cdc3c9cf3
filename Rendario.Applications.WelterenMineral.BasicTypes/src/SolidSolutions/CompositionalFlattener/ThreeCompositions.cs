/*
 * Projects a three-part composition onto an equilateral triangle of side MaximumExtent E. The
 * first, second and third components sit at corners (0,0), (E,0) and (E/2, E·√3/2), and stray
 * points are clamped to the closest point on that same triangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener
{
    internal class ThreeCompositions : AbstractCompositionFlattenerBase
    {
        private readonly PointF[] _vertices;
        private readonly Triangle2D _triangle2D;

        internal ThreeCompositions(int maximumExtent)
        {
            RequiredCompositionSize = 3;
            MaximumExtent = maximumExtent;
            _vertices = new[]
            {
                new PointF(0,0), 
                new PointF(MaximumExtent,0), 
                new PointF(MaximumExtent/2f, (float)(root3OverTwo * MaximumExtent))
            };
            _triangle2D = new Triangle2D(_vertices);
        }

        /// <summary>
        /// Static, so it is set before any constructor builds _vertices from it, even though it is
        /// declared after the constructor.
        /// </summary>
        private static readonly double root3OverTwo = Math.Sqrt(3) / 2;

        protected override PointF FlattenCompositionImpl(IList<double> rawPoints)
        {
            // x is (r1 + r2/2)·E and y is r2·(√3/2)·E; r0 counts only through the sum being 1. For
            // {1/3, 1/3, 1/3} and E = 100, this gives about (50, 28.87).
            var x = (float)((rawPoints[1] + rawPoints[2] - (0.5 * rawPoints[2])) * MaximumExtent);
            var y = (float)(root3OverTwo * rawPoints[2] * MaximumExtent);
            return new PointF(x, y);
        }

        protected override PointF[] GetVerticesImpl()
        {
            return _vertices;
        }

        public override PointF CalculateMidpoint()
        {
            // Half the width and half the height, about (50, 43.3) for extent 100; MaximumExtent /
            // 2 is integer division.
            return new PointF(MaximumExtent / 2, (float)(root3OverTwo * MaximumExtent/2));
        }

        public override PointF ClampPointInsideArea(PointF p)
        {
            // Uses the triangle built from _vertices, so the clamp area has the same shape the
            // corners describe.
            var clampedPoint = _triangle2D.FindClosestPoint(new Triangle2D.PointD(p.X, p.Y));

            return new PointF((float)clampedPoint.X, (float)clampedPoint.Y);
        }
    }
}
