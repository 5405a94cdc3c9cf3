// Stand-in for Emgu.CV.Structure (Emgu.CV is not served): the colour and scalar types the code uses.
namespace Emgu.CV.Structure
{
    /// <summary>Four doubles, as OpenCV's cv::Scalar.</summary>
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0; V1 = v1; V2 = v2; V3 = v3;
        }

        internal OpenCvSharp.Scalar ToScalar() => new OpenCvSharp.Scalar(V0, V1, V2, V3);

        internal static MCvScalar From(OpenCvSharp.Scalar s) => new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);
    }

    /// <summary>A colour type of an image: its number of channels and its value as a scalar.</summary>
    public interface IColor
    {
        int Dimension { get; }
        MCvScalar MCvScalar { get; set; }
    }

    /// <summary>One-channel grey colour.</summary>
    public struct Gray : IColor
    {
        private MCvScalar _scalar;

        public Gray(double intensity)
        {
            _scalar = new MCvScalar(intensity);
        }

        public double Intensity
        {
            get => _scalar.V0;
            set => _scalar.V0 = value;
        }

        public int Dimension => 1;

        public MCvScalar MCvScalar
        {
            get => _scalar;
            set => _scalar = value;
        }

        public override string ToString() => $"[{Intensity}]";
    }
}
