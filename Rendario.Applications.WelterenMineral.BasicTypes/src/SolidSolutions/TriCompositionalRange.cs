/*
 * Wraps a triangle for point hit testing. The constructor copies the float corners into double
 * points for Triangle2D and passes the degenerate-triangle flag along, and Contains asks that
 * triangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public class TriCompositionalRange : IHitTest
    {
        private readonly Triangle2D _triangle;


        public TriCompositionalRange(IList<PointF> points, bool throwExceptionUponDegenerateTriangle = true)
        {
            if (points == null)
            {
                throw new ArgumentNullException("Cannot be null");
            }

            var doubleList = points.Select(p => new Triangle2D.PointD(p.X, p.Y)).ToList();
            _triangle = new Triangle2D(doubleList, throwExceptionUponDegenerateTriangle);
        }

        public bool IsDegenerate => _triangle.IsDegenerate;

        public virtual bool Contains(float x, float y)
        {
            return _triangle.Contains(x, y);
        }
    }
}
