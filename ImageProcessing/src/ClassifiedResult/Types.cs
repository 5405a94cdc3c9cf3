using System.Collections.Generic;
using System.Drawing;
using ClassifiedResult.Interface.DataSource;

namespace ClassifiedResult.Types
{
    /// <summary>
    /// An edge of a tile or fragment, and the direction across it.
    /// </summary>
    public enum PixelEdge
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public static class PixelEdgeFactory
    {
        public static IReadOnlyList<PixelEdge> Directions { get; } =
            new[] { PixelEdge.Left, PixelEdge.Top, PixelEdge.Right, PixelEdge.Bottom };

        /// <summary>
        /// The one-pixel step across the edge, e.g. (-1, 0) for the left edge.
        /// </summary>
        public static Point Delta(this PixelEdge direction)
        {
            switch (direction)
            {
                case PixelEdge.Left:
                    return new Point(-1, 0);
                case PixelEdge.Top:
                    return new Point(0, -1);
                case PixelEdge.Right:
                    return new Point(1, 0);
                default:
                    return new Point(0, 1);
            }
        }
    }

    public static class TileExtensions
    {
        /// <summary>
        /// The tile's left edge in measurement coordinates.
        /// </summary>
        public static int Left(this ITile tile) => tile.Bounds.Left;

        /// <summary>
        /// The tile's top edge in measurement coordinates.
        /// </summary>
        public static int Top(this ITile tile) => tile.Bounds.Top;
    }
}
