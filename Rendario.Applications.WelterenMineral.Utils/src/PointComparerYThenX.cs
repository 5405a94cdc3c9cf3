using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Orders points row by row: by Y, then by X.
    /// </summary>
    public class PointComparerYThenX : IComparer<Point>
    {
        public int Compare(Point a, Point b)
        {
            var byY = a.Y.CompareTo(b.Y);
            return byY != 0 ? byY : a.X.CompareTo(b.X);
        }
    }
}
