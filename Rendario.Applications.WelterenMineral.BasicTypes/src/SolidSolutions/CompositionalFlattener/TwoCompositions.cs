/*
 * Projects a two-part composition onto a horizontal segment from (0,0) to (MaximumExtent, 0). The
 * first fraction alone sets x, and y is always 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener
{
    internal class TwoCompositions : AbstractCompositionFlattenerBase
    {
        internal TwoCompositions(int maximumExtent)
        {
            RequiredCompositionSize = 2;
            MaximumExtent = maximumExtent;
        }

        protected override PointF FlattenCompositionImpl(IList<double> rawPoints)
        {
            // {0.3, 0.7} with extent 100 gives (30, 0); the second fraction is implied by the sum
            // being 1.
            return new PointF((float)(rawPoints[0] * MaximumExtent), 0);
        }

        protected override PointF[] GetVerticesImpl()
        {
            return new[]
            {
                new PointF(0, 0), 
                new PointF(MaximumExtent, 0)
            };
        }

        public override PointF CalculateMidpoint()
        {
            // Integer division into an integer Point, which converts implicitly to PointF; extent
            // 100 gives (50, 0).
            return new Point(MaximumExtent / 2, 0);
        }

        public override PointF ClampPointInsideArea(PointF p)
        {
            // Limits x to the range 0 to MaximumExtent and forces y back to 0.
            return new PointF(Math.Max(0, Math.Min(p.X, MaximumExtent)), 0);
        }
    } 

}
