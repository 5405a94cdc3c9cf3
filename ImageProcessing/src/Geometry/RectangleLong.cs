namespace Rendario.Applications.WelterenMineral.Utils.Geometry
{
    /// <summary>
    /// A rectangle with 64-bit position and size, for coordinates of whole measurements.
    /// </summary>
    public struct RectangleLong
    {
        public RectangleLong(long x, long y, long width, long height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public long X { get; }

        public long Y { get; }

        public long Width { get; }

        public long Height { get; }

        public override string ToString() => $"{{X={X},Y={Y},Width={Width},Height={Height}}}";
    }
}
