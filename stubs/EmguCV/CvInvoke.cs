// Stand-in for Emgu.CV.CvInvoke (Emgu.CV is not served): the OpenCV calls the code makes, handed on to OpenCvSharp's Cv2.
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue, ThresholdType thresholdType)
        {
            using (var s = src.GetInputArray())
            {
                var result = new OpenCvSharp.Mat();
                var value = OpenCvSharp.Cv2.Threshold(s.Mat, result, threshold, maxValue, (OpenCvSharp.ThresholdTypes)thresholdType);
                dst.SetOutput(result);
                return value;
            }
        }

        /// <summary>Labels the connected non-zero regions (background 0); returns the number of labels including the background.</summary>
        public static int ConnectedComponents(IInputArray image, IOutputArray labels, LineType connectivity = LineType.EightConnected,
            DepthType labelType = DepthType.Cv32S)
        {
            using (var s = image.GetInputArray())
            {
                var result = new OpenCvSharp.Mat();
                var count = OpenCvSharp.Cv2.ConnectedComponents(s.Mat, result, (OpenCvSharp.PixelConnectivity)connectivity,
                    OpenCvSharp.MatType.MakeType((int)labelType, 1));
                labels.SetOutput(result);
                return count;
            }
        }

        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc, ref Point maxLoc,
            IInputArray mask = null)
        {
            using (var s = arr.GetInputArray())
            using (var m = mask?.GetInputArray())
            {
                OpenCvSharp.Cv2.MinMaxLoc(s.Mat, out minVal, out maxVal, out var min, out var max, m?.Mat);
                minLoc = new Point(min.X, min.Y);
                maxLoc = new Point(max.X, max.Y);
            }
        }

        /// <summary>Fills the connected region around the seed in place; returns the number of pixels filled.</summary>
        public static int FloodFill(IInputOutputArray src, IInputOutputArray mask, Point seedPoint, MCvScalar newVal, out Rectangle rect,
            MCvScalar loDiff, MCvScalar upDiff, Connectivity connectivity = Connectivity.FourConnected,
            FloodFillType flags = FloodFillType.Default)
        {
            using (var s = src.GetInputArray())
            using (var m = mask?.GetInputArray())
            {
                var seed = new OpenCvSharp.Point(seedPoint.X, seedPoint.Y);
                var floodFlags = (OpenCvSharp.FloodFillFlags)((int)connectivity | (int)flags);
                OpenCvSharp.Rect r;
                var filled = m == null
                    ? OpenCvSharp.Cv2.FloodFill(s.Mat, seed, newVal.ToScalar(), out r, loDiff.ToScalar(), upDiff.ToScalar(), floodFlags)
                    : OpenCvSharp.Cv2.FloodFill(s.Mat, m.Mat, seed, newVal.ToScalar(), out r, loDiff.ToScalar(), upDiff.ToScalar(), floodFlags);
                rect = new Rectangle(r.X, r.Y, r.Width, r.Height);
                return filled;
            }
        }

        public static void FindContours(IInputOutputArray image, VectorOfVectorOfPoint contours, IOutputArray hierarchy, RetrType mode,
            ChainApproxMethod method, Point offset = default(Point))
        {
            using (var s = image.GetInputArray())
            {
                // The hierarchy is not handed back, so it is not fetched.
                var found = OpenCvSharp.Cv2.FindContoursAsArray(s.Mat, (OpenCvSharp.RetrievalModes)mode,
                    (OpenCvSharp.ContourApproximationModes)method, new OpenCvSharp.Point(offset.X, offset.Y));
                contours.Set(found);
            }
        }

        /// <summary>Draws contour contourIdx (all when negative) in place; a negative thickness fills it.</summary>
        public static void DrawContours(IInputOutputArray image, VectorOfVectorOfPoint contours, int contourIdx, MCvScalar color,
            int thickness = 1, LineType lineType = LineType.EightConnected, IInputArray hierarchy = null, int maxLevel = int.MaxValue,
            Point offset = default(Point))
        {
            using (var s = image.GetInputArray())
            {
                OpenCvSharp.Cv2.DrawContours(s.Mat, contours.ToCv(), contourIdx, color.ToScalar(), thickness,
                    (OpenCvSharp.LineTypes)lineType, null, maxLevel, new OpenCvSharp.Point(offset.X, offset.Y));
            }
        }

        public static Rectangle BoundingRectangle(VectorOfPoint points)
        {
            var r = OpenCvSharp.Cv2.BoundingRect(points.ToCv());
            return new Rectangle(r.X, r.Y, r.Width, r.Height);
        }

        public static double ContourArea(VectorOfPoint contour, bool oriented = false)
        {
            return OpenCvSharp.Cv2.ContourArea(contour.ToCv(), oriented);
        }

        public static int CountNonZero(IInputArray arr)
        {
            using (var s = arr.GetInputArray())
            {
                return OpenCvSharp.Cv2.CountNonZero(s.Mat);
            }
        }

        /// <summary>
        /// Distance of each non-zero pixel to the nearest zero pixel, with the labels of the nearest zero regions.
        /// OpenCV computes 32-bit floats; an 8-bit image given as dst gets them converted (rounded, saturated).
        /// </summary>
        public static void DistanceTransform(IInputArray src, IOutputArray dst, IOutputArray labels, DistType distanceType, int maskSize,
            DistLabelType labelType = DistLabelType.CComp)
        {
            using (var s = src.GetInputArray())
            {
                var distances = new OpenCvSharp.Mat();
                var labelsResult = new OpenCvSharp.Mat();
                OpenCvSharp.Cv2.DistanceTransformWithLabels(s.Mat, distances, labelsResult, (OpenCvSharp.DistanceTypes)distanceType,
                    (OpenCvSharp.DistanceTransformMasks)maskSize, (OpenCvSharp.DistanceTransformLabelTypes)labelType);
                dst.SetOutput(distances);
                if (labels != null)
                {
                    labels.SetOutput(labelsResult);
                }
                else
                {
                    labelsResult.Dispose();
                }
            }
        }

        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor)
        {
            return new Mat(OpenCvSharp.Cv2.GetStructuringElement((OpenCvSharp.MorphShapes)shape,
                new OpenCvSharp.Size(ksize.Width, ksize.Height), new OpenCvSharp.Point(anchor.X, anchor.Y)));
        }

        public static void BitwiseAnd(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null)
        {
            using (var a = src1.GetInputArray())
            using (var b = src2.GetInputArray())
            using (var m = mask?.GetInputArray())
            {
                var result = new OpenCvSharp.Mat();
                OpenCvSharp.Cv2.BitwiseAnd(a.Mat, b.Mat, result, m?.Mat);
                dst.SetOutput(result);
            }
        }

        public static Moments Moments(VectorOfPoint arr, bool binaryImage = false)
        {
            return new Moments(OpenCvSharp.Cv2.Moments(arr.ToCv(), binaryImage));
        }

        public static Mat Imread(string filename, ImreadModes loadType = ImreadModes.Color)
        {
            // The code's Windows paths reach here: Mono maps them for its own file calls (MONO_IOMAP), OpenCV does not.
            filename = filename.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            // OpenCvSharp's native library carries its own TIFF decoder under the system libtiff's symbol names; once
            // System.Drawing (libgdiplus) has loaded the system libtiff, OpenCV's TIFF calls mix the two and corrupt the
            // heap. TIFF files are therefore decoded by System.Drawing and handed over as OpenCV pixels.
            var extension = System.IO.Path.GetExtension(filename).ToLowerInvariant();
            if ((extension == ".tif" || extension == ".tiff") && System.IO.File.Exists(filename))
            {
                return new Mat(ReadThroughSystemDrawing(filename, loadType));
            }

            return new Mat(OpenCvSharp.Cv2.ImRead(filename, (OpenCvSharp.ImreadModes)loadType));
        }

        private static OpenCvSharp.Mat ReadThroughSystemDrawing(string filename, ImreadModes loadType)
        {
            using (var bitmap = new Bitmap(filename))
            {
                var bgra = new OpenCvSharp.Mat(bitmap.Height, bitmap.Width, OpenCvSharp.MatType.CV_8UC4);
                var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    var row = new byte[bitmap.Width * 4];
                    for (var y = 0; y < bitmap.Height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        System.Runtime.InteropServices.Marshal.Copy(row, 0, bgra.Ptr(y), row.Length);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                // As OpenCV reads: grey unless colour is asked for (Color, or AnyColor), alpha only when Unchanged.
                var result = new OpenCvSharp.Mat();
                if (loadType == ImreadModes.Unchanged)
                {
                    return bgra;
                }

                OpenCvSharp.Cv2.CvtColor(bgra, result, (loadType & (ImreadModes.Color | ImreadModes.AnyColor)) != 0
                    ? OpenCvSharp.ColorConversionCodes.BGRA2BGR : OpenCvSharp.ColorConversionCodes.BGRA2GRAY);
                bgra.Dispose();
                return result;
            }
        }
    }
}
