using System.Drawing;

namespace Rendario.Applications.WelterenMineral.Utils.Geometry
{
    /// <summary>
    /// A position in single precision that may be absent (null), converting to and from PointF.
    /// </summary>
    public sealed class PointSingle
    {
        public PointSingle(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }

        public static implicit operator PointSingle(PointF point) => new PointSingle(point.X, point.Y);

        public static implicit operator PointF(PointSingle point) => new PointF(point.X, point.Y);

        public override string ToString() => $"({X}, {Y})";
    }
}
