using System.Drawing;
using System.Windows.Media;

namespace Rendario.Common.Types
{
    public enum Unit
    {
        Meter,
        Radian,
        Pixel
    }
}

namespace Common.Quantities
{
    /// <summary>
    /// A value with its unit.
    /// </summary>
    public struct Quantity
    {
        public Quantity(double value, Rendario.Common.Types.Unit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public Rendario.Common.Types.Unit Unit { get; }

        public override string ToString() => $"{Value} {Unit}";
    }

    /// <summary>
    /// A 2x2 matrix, as the autofocus calibration stores beam tilt and astigmatism coil
    /// conversions.
    /// </summary>
    public struct Matrix2x2
    {
        public Matrix2x2(double m11, double m12, double m21, double m22)
        {
            M11 = m11;
            M12 = m12;
            M21 = m21;
            M22 = m22;
        }

        public double M11 { get; }
        public double M12 { get; }
        public double M21 { get; }
        public double M22 { get; }
    }
}

namespace Rendario.SharedObjects
{
    public enum ColumnOperatingMode
    {
        TEM,
        STEM
    }

    /// <summary>
    /// The transformation from pixels to physical coordinates of an image, in the given unit.
    /// </summary>
    public struct PhysicalTransformation
    {
        public PhysicalTransformation(Matrix matrix, Rendario.Common.Types.Unit unit)
        {
            Matrix = matrix;
            Unit = unit;
        }

        public Matrix Matrix { get; }

        public Rendario.Common.Types.Unit Unit { get; }
    }

    /// <summary>
    /// The size of one pixel of an image.
    /// </summary>
    public struct SpatialScale
    {
        public SpatialScale(global::Common.Quantities.Quantity pixelSizeX, global::Common.Quantities.Quantity pixelSizeY)
        {
            PixelSize = new QuantityVector(pixelSizeX, pixelSizeY);
        }

        public QuantityVector PixelSize { get; }
    }

    public struct QuantityVector
    {
        public QuantityVector(global::Common.Quantities.Quantity x, global::Common.Quantities.Quantity y)
        {
            X = x;
            Y = y;
        }

        public global::Common.Quantities.Quantity X { get; }

        public global::Common.Quantities.Quantity Y { get; }
    }

    public class StageData
    {
        public StagePosition Position { get; set; } = new StagePosition();
    }

    /// <summary>
    /// The microscope state an image was taken in.
    /// </summary>
    public class MicroscopeData
    {
        public StageData Stage { get; set; } = new StageData();

        public Acquisition Acquisition { get; set; } = new Acquisition();

        public Optics Optics { get; set; } = new Optics();
    }

    /// <summary>
    /// An acquired image with the metadata the calibrations read.
    /// </summary>
    public class MicroscopeImage
    {
        public Size Size { get; set; }

        public MicroscopeData MicroscopeData { get; set; }

        public PhysicalTransformation? ReferenceTransformation { get; set; }

        public SpatialScale? SpatialScale { get; set; }
    }

    /// <summary>
    /// The members the calibrations read beyond those of the instrument layer: the illumination
    /// settings and the column operating mode.
    /// </summary>
    public partial class Optics
    {
        public double Intensity { get; set; }

        public int? SpotIndex { get; set; }

        public ProbeMode ProbeMode { get; set; }

        public double BeamDiameter { get; set; }

        public ColumnOperatingMode ColumnOperatingMode { get; set; }
    }
}
