using System;

namespace WelterenMineralModel
{
    /// <summary>
    /// Stores co-ordinates of a double precision point
    /// </summary>
    [Serializable]
    public struct PointD
    {
        /// <summary>
        /// The x co-ordinate.
        /// </summary>
        public double X;

        /// <summary>
        /// The y co-ordinate.
        /// </summary>
        public double Y;
        
        /// <summary>
        /// Initializes a new instance of the <see cref='PointD'/> class with the specified coordinates.
        /// </summary>
        /// <param name='x'>The X position.</param>
        /// <param name='y'>The Y position.</param>
        public PointD(double x, double y)
        {
            // Plain mutable fields; a copy of the struct is independent of the original.
            X = x;
            Y = y;
        }
    }
}
