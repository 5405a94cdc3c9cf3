// Stand-in for Emgu.CV's CvEnum enums (Emgu.CV is not served); the values are OpenCV's, so they pass straight to OpenCvSharp.
namespace Emgu.CV.CvEnum
{
    public enum ThresholdType { Binary = 0, BinaryInv = 1, Trunc = 2, ToZero = 3, ToZeroInv = 4, Mask = 7, Otsu = 8, Triangle = 16 }

    public enum ElementShape { Rectangle = 0, Cross = 1, Ellipse = 2, Custom = 100 }

    public enum MorphOp { Erode = 0, Dilate = 1, Open = 2, Close = 3, Gradient = 4, Tophat = 5, Blackhat = 6, HitMiss = 7 }

    public enum BorderType { Constant = 0, Replicate = 1, Reflect = 2, Wrap = 3, Reflect101 = 4, Transparent = 5, Isolated = 16, Default = Reflect101 }

    public enum RetrType { External = 0, List = 1, Ccomp = 2, Tree = 3 }

    public enum ChainApproxMethod { ChainCode = 0, ChainApproxNone = 1, ChainApproxSimple = 2, ChainApproxTc89L1 = 3, ChainApproxTc89Kcos = 4, LinkRuns = 5 }

    public enum DistType { User = -1, L1 = 1, L2 = 2, C = 3, L12 = 4, Fair = 5, Welsch = 6, Huber = 7 }

    public enum DistLabelType { CComp = 0, Pixel = 1 }

    public enum LineType { Filled = -1, FourConnected = 4, EightConnected = 8, AntiAlias = 16 }

    public enum DepthType { Default = -1, Cv8U = 0, Cv8S = 1, Cv16U = 2, Cv16S = 3, Cv32S = 4, Cv32F = 5, Cv64F = 6 }

    public enum Connectivity { FourConnected = 4, EightConnected = 8 }

    public enum FloodFillType { Default = 0, FixedRange = 1 << 16, MaskOnly = 1 << 17 }

    public enum ImreadModes { Unchanged = -1, Grayscale = 0, Color = 1, AnyDepth = 2, AnyColor = 4, LoadGdal = 8 }
}
