// Stands in for the platform's generated COM value types (Rendario.Common.gen): coordinates, sizes, rectangles,
// ranges and 2D matrices passed to and from the microscope server.
namespace Rendario.Common.gen
{
    public interface ICoordinateFloat { double x { get; set; } double y { get; set; } }
    public interface CoordinateFloat : ICoordinateFloat { }
    public class CoordinateFloatClass : CoordinateFloat { public double x { get; set; } public double y { get; set; } }

    public interface Size2DInt { int width { get; set; } int height { get; set; } }
    public class Size2DIntClass : Size2DInt { public int width { get; set; } public int height { get; set; } }

    public interface Size2DFloat { double width { get; set; } double height { get; set; } }
    public class Size2DFloatClass : Size2DFloat { public double width { get; set; } public double height { get; set; } }

    public interface RectangleInt { int left { get; set; } int top { get; set; } int right { get; set; } int bottom { get; set; } }
    public class RectangleIntClass : RectangleInt { public int left { get; set; } public int top { get; set; } public int right { get; set; } public int bottom { get; set; } }

    public interface RangeInt { int begin { get; set; } int end { get; set; } }
    public class RangeIntClass : RangeInt { public int begin { get; set; } public int end { get; set; } }

    public interface RangeFloat { double begin { get; set; } double end { get; set; } }
    public class RangeFloatClass : RangeFloat { public double begin { get; set; } public double end { get; set; } }

    public interface ITransformationMatrix2D
    {
        double A11 { get; set; }
        double A12 { get; set; }
        double A21 { get; set; }
        double A22 { get; set; }
    }

    public interface TransformationMatrix2D : ITransformationMatrix2D { }

    public class TransformationMatrix2DClass : TransformationMatrix2D
    {
        public double A11 { get; set; } = 1;
        public double A12 { get; set; }
        public double A21 { get; set; }
        public double A22 { get; set; } = 1;
    }
}
