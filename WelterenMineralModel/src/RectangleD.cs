using System;

namespace WelterenMineralModel
{
    /// <summary>
    /// Defines a rectangle with double precision coordinates.
    /// </summary>
    [Serializable]
    public class RectangleD
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RectangleD"/> class.
        /// </summary>
        /// <param name="x">The top-left corner x co-ordinate.</param>
        /// <param name="y">The top-left corner y co-ordinate.</param>
        /// <param name="width">Width in pixels.</param>
        /// <param name="height">Height in pixels.</param>
        public RectangleD(double x, double y, double width, double height)
        {
            // Values are stored as given; a negative width or height is not rejected.
            X = x;
            Y = y;
            // Width and height are in the same units as X and Y, so the right edge is X + Width.
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The left x co-ordinate of the upper left corner.
        /// </summary>
        public double X { get; private set; }

        /// <summary>
        /// The top y co-ordinate of the upper left corner.
        /// </summary>
        public double Y { get; private set; }

        /// <summary>
        /// The width in pixels.
        /// </summary>
        public double Width { get; private set; }

        /// <summary>
        /// The height in pixels.
        /// </summary>
        public double Height { get; private set; }
    }
}
