/*
 * Simulates the basic stage, image and pixel calibrations without an instrument. A vector moves
 * between a physical system and the pixel system by dividing or multiplying by a pixel size and
 * flipping the sign of y. Every public ConvertVector overload only decides where that pixel size
 * comes from, either the reference matrix diagonal or the parent's camera calibration, and hands
 * it to the private ConvertVector, which ignores the stage position. Angles are converted as unit
 * vectors read back with Atan2, and the context-based ConvertAngle then adds simulated camera and
 * STEM offsets. Pixel and stage positions are mapped around the image centre using the image's
 * metadata.
 */
namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    using Rendario.Applications.Common.Logging;
    using Rendario.Applications.Common.Omp.Interface;
    using System;
    using System.Drawing;
    using System.Windows.Media;

    internal class OfflineBasicCalibration : OfflineCalibrationBase, IBasicCalibration
    {
        /// <summary>
        /// Shared by both polar conversions through StagePivotRadius. A cartesian Y beyond plus or
        /// minus this value makes Math.Asin return NaN.
        /// </summary>
        private const double stagePivotRadius = 0.035;

        public OfflineBasicCalibration(ICalibrationService parent) : base(parent)
        {
        }

        /// <summary>
        /// Treats Y as a point on a circle of radius R = StagePivotRadius. The unrolled Y is the
        /// arc length R·asin(Y/R), and X drops by the sagitta R·(1 − cos θ). Example with R =
        /// 0.035: Y = 0.035·sin(0.1) ≈ 0.0034942 gives Y' = 0.0035, and X is reduced by about
        /// 0.000175. Z, A and B pass through unchanged.
        /// </summary>
        public Rendario.SharedObjects.StagePosition ConvertCartesianToPolar(Rendario.SharedObjects.StagePosition cartesian)
        // Converts actual, cartesian stage coordinates into unrolled/polar coordinates.
        {
            double correctedY = StagePivotRadius * Math.Asin(cartesian.Y / StagePivotRadius);
            return new Rendario.SharedObjects.StagePosition(
                x: cartesian.X - StagePivotRadius * (1 - Math.Cos(correctedY / StagePivotRadius)),
                y: correctedY,
                z: cartesian.Z,
                a: cartesian.A,
                b: cartesian.B);
        }

        /// <summary>
        /// Inverts ConvertCartesianToPolar for |Y'| up to πR/2: Y = R·sin(Y'/R), and X gets the
        /// sagitta added back. With R = 0.035 and Y' = 0.0035 it returns Y ≈ 0.0034942 and an X
        /// larger by about 0.000175.
        /// </summary>
        public Rendario.SharedObjects.StagePosition ConvertPolarToCartesian(Rendario.SharedObjects.StagePosition polar)
        // Converts stage positions from polar unrolled coordinates into cartesian stage coordinates.
        {
            double posX = polar.X + StagePivotRadius * (1 - Math.Cos(polar.Y / StagePivotRadius));
            double posY = StagePivotRadius * Math.Sin(polar.Y / StagePivotRadius);
            return new Rendario.SharedObjects.StagePosition(
                x: posX,
                y: posY,
                z: polar.Z,
                a: polar.A,
                b: polar.B);
        }

        /// <summary>
        /// Converts the x and y unit vectors with no stage position and returns the sign of the 2×2
        /// determinant they form, which shows whether the mapping keeps or mirrors orientation.
        /// Physical to Pixel with positive pixel sizes gives (1/s, 0) and (0, −1/s), det −1/s², so
        /// the result is −1. Between two physical systems the vectors pass through and the result
        /// is +1. Pixel to Pixel throws NotImplementedException.
        /// </summary>
        public int SignOfDeterminant(Rendario.SharedObjects.PhysicalTransformation refMat, CoordinateSystem from, CoordinateSystem to)
        {
            var xU = ConvertVector(refMat, null, from, to, new SizeF(1.0f, 0.0f));
            var yU = ConvertVector(refMat, null, from, to, new SizeF(0.0f, 1.0f));
            var det = xU.Width * yU.Height - xU.Height * yU.Width;

            return Math.Sign(det);
        }

        public double GetTemRotation()
        {
            throw new NotImplementedException();
        }

        public double StagePivotRadius
        {
            get
            {
                return stagePivotRadius;
            }
        }
        /// <summary>
        /// Uses the current imaging context, so the camera and STEM adjustments of the context
        /// overload apply.
        /// </summary>
        public double ConvertAngle(PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle)
        {
            return ConvertAngle(MicroscopeImagingContext.GetCurrentContext(false),
                stagePosition, from, to, angle);
        }

        /// <summary>
        /// The order matters: the plain vector conversion comes first, then the camera-specific
        /// rotation (which also scales the angle), then the STEM offset, so the STEM offset is
        /// never scaled. The pixel size comes from GetReferenceMatrix, that is, from the parent's
        /// camera calibration.
        /// </summary>
        public double ConvertAngle(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle)
        {
            var reflMat = GetReferenceMatrix(context);
            var convertedAngle = ConvertAngle(reflMat, stagePosition, from, to, angle);
            SimulateRotationEffectsIfTem(context, ref convertedAngle);
            SimulateStemOrientationIfStem(context, ref convertedAngle);

            return convertedAngle;
        }

        /// <summary>
        /// Builds the unit vector (cos, sin) of the angle, converts it and reads the angle back
        /// with Atan2, so the result lies within −π to π. Physical to Pixel negates the angle: π/2
        /// becomes (0, −1/s) and returns −π/2. No context offsets are applied here.
        /// </summary>
        public double ConvertAngle(Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle)
        {
            var v =
                new SizeF(
                    width: (float)Math.Cos(angle),
                    height: (float)Math.Sin(angle));

            var vFrom = ConvertVector(refMat, stagePosition, from, to, v);
            return Math.Atan2(vFrom.Height, vFrom.Width);
        }

        /// <summary>
        /// Same path as the reference-matrix overload. The context is passed on, but the called
        /// ConvertVector takes the pixel size from refMat alone.
        /// </summary>
        public double ConvertAngle(MicroscopeImagingContext context, Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle)
        {
            var v =
                new SizeF(
                    width: (float)Math.Cos(angle),
                    height: (float)Math.Sin(angle));

            var vFrom = ConvertVector(context, refMat, stagePosition, from, to, v);
            return Math.Atan2(vFrom.Height, vFrom.Width);
        }

        /// <summary>
        /// Acts only for the one camera name tested below. It adds 1° (≈ 0.017453 rad), then
        /// multiplies by log10 of the calibrated magnification for that camera and the context's
        /// magnification index. Example: angle 0 at magnification 1000 gives (0 + 0.017453)·3 ≈
        /// 0.05236 rad. A magnification of 10 leaves the shifted angle as is.
        /// </summary>
        private static void SimulateRotationEffectsIfTem(MicroscopeImagingContext context, ref double convertedAngle)
        {
            if (context.CameraName == "Orius")
            {
                // the axes are rotated by 1 degree:
                const double telescopeRotation = 1.0; // Degrees
                convertedAngle += telescopeRotation * Math.PI / 180.0;

                double calibratedMagnification = OfflineNominalAndCalibratedMagnifications.GetCalibratedMagnification(context.CameraName, context.MagnificationIndex);

                convertedAngle *= Math.Log10(calibratedMagnification);
            }
        }

        /// <summary>
        /// For STEM contexts, subtracts the live column scan rotation read from OmpFactory and adds
        /// 0.1 in diffraction mode or −0.2 otherwise. The result therefore depends on instrument
        /// state at call time.
        /// </summary>
        private static void SimulateStemOrientationIfStem(MicroscopeImagingContext context, ref double convertedAngle)
        {
            if (context.InstrumentMode == InstrumentMode.STEM)
            {
                convertedAngle += -OmpFactory.Instrument.Column.ScanRotation +
                                  (context.OpticalMode == OpticalMode.Diffraction ? 0.1 : -0.2);
            }
        }

        /// <summary>
        /// Converts angle 0 from Compustage to Pixel under the current context, so the context
        /// offsets apply, then adds the live scan rotation. In STEM the subtraction inside
        /// ConvertAngle cancels this addition. For a non-diffraction STEM context on other cameras
        /// the result is 0 + (−rot − 0.2) + rot = −0.2.
        /// </summary>
        public double GetFastScanDirectionHorizontal()
        {
            var scanAngleRelative =
                ConvertAngle(
                    null,
                    CoordinateSystem.Compustage,
                    CoordinateSystem.Pixel,
                    0);

            var scanAngleGlobal = OmpFactory.Instrument.Column.ScanRotation;
            var scanDirection = scanAngleRelative + scanAngleGlobal;
            return scanDirection;
        }

        /// <summary>
        /// Uses the current context and no stage position. Unlike ConvertAngle, no camera or STEM
        /// offsets are added.
        /// </summary>
        public double GetTiltAxisOrientation()
        {
            return GetTiltAxisOrientation(MicroscopeImagingContext.GetCurrentContext(false), null);
        }

        /// <summary>
        /// Returns the direction of the Compustage x axis in pixel space. With a positive M11 the
        /// vector maps to (1/M11, 0), so the result is 0.
        /// </summary>
        public double GetTiltAxisOrientation(Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition)
        {
            var x1 = (SizeF)new Size(1, 0);           // unit vector in Compustage
            var xdir = ConvertVector(refMat, stagePosition, CoordinateSystem.Compustage, CoordinateSystem.Pixel, x1);
            return Math.Atan2(xdir.Height, xdir.Width);
        }

        /// <summary>
        /// Follows the same path, but the pixel size comes from the parent's camera calibration for
        /// the given context. A null context falls back to the current one.
        /// </summary>
        public double GetTiltAxisOrientation(MicroscopeImagingContext context, PointF? stagePosition)
        {
            var x1 = (SizeF)new Size(1, 0);           // unit vector in Compustage
            var xdir = ConvertVector(context, stagePosition, CoordinateSystem.Compustage, CoordinateSystem.Pixel, x1);
            return Math.Atan2(xdir.Height, xdir.Width);
        }

        /// <summary>
        /// The cast selects the context overload, which replaces the null with the current context.
        /// </summary>
        public SizeF ConvertVector(PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector)
        {
            return ConvertVector((MicroscopeImagingContext)null, stagePosition, from, to, vector);
        }

        /// <summary>
        /// The context is not used. The pixel size is the diagonal (M11, M22) of refMat, and
        /// off-diagonal terms and offsets play no part.
        /// </summary>
        public SizeF ConvertVector(MicroscopeImagingContext context, Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition,
            CoordinateSystem from, CoordinateSystem to, SizeF vector)
        {
            var pixelSize = new SizeF(
                (float)refMat.Matrix.M11,
                (float)refMat.Matrix.M22);

            return ConvertVector(pixelSize, stagePosition, from, to, vector);
        }

        /// <summary>
        /// Reads only M11 and M22 of refMat, narrowed to float, as the x and y pixel size.
        /// </summary>
        public SizeF ConvertVector(Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition,
            CoordinateSystem from, CoordinateSystem to, SizeF vector)
        {
            var pixelSize = new SizeF(
                (float)refMat.Matrix.M11,
                (float)refMat.Matrix.M22);

            return ConvertVector(pixelSize, stagePosition, from, to, vector);
        }

        /// <summary>
        /// A null context is replaced by the current one before the parent's camera calibration
        /// supplies the pixel size. Results therefore follow whatever CameraCalibration the parent
        /// holds at call time.
        /// </summary>
        public SizeF ConvertVector(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from,
            CoordinateSystem to, SizeF vector)
        {
            if (context == null)
            {
                context = MicroscopeImagingContext.GetCurrentContext(false);
            }

            var pixelSize = Parent.CameraCalibration.GetPhysicalPixelSize(context);

            return ConvertVector(pixelSize, stagePosition, from, to, vector);
        }

        /// <summary>
        /// Returns the clock time of the call for any context and coordinate system.
        /// </summary>
        public DateTime GetCalibrationDate(MicroscopeImagingContext context, CoordinateSystem coordinateSystem)
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Delegates to the context overload with the current context.
        /// </summary>
        public PointF GetPixelPosition(Rendario.SharedObjects.MicroscopeImage image, Rendario.SharedObjects.StagePosition stagePos)
        {
            return GetPixelPosition(MicroscopeImagingContext.GetCurrentContext(false), image, stagePos);
        }

        /// <summary>
        /// Maps a stage position to a binned pixel position in the image. The y part of the X/Y
        /// difference from the image's stage position is scaled by cos of the image's stage A. The
        /// vector is converted Image to Pixel with the image's reference matrix (y flipped), added
        /// to the unbinned centre, and divided by binning. Example: 1024×1024 image, binning 2, M11
        /// = M22 = 1e-8, A = 0, displacement (1e-7, 2e-8): relative (10, −2), centre (1024, 1024),
        /// sum (1034, 1022), result (517, 511). The context argument does not change the result.
        /// </summary>
        public PointF GetPixelPosition(MicroscopeImagingContext context, Rendario.SharedObjects.MicroscopeImage image, Rendario.SharedObjects.StagePosition stagePos)
        {
            // A null image, a missing reference transformation or missing microscope data raises
            // CalibrationsAccessException before anything else is read.
            if ((image == null) || (!image.ReferenceTransformation.HasValue) || (image.MicroscopeData == null))
            {
                throw new CalibrationsAccessException("Image is not null or calibration meta-data is not available");
            }

            var vecDisplacement =
                new SizeF(
                    (float)(stagePos.X - image.MicroscopeData.Stage.Position.X),
                    (float)(stagePos.Y - image.MicroscopeData.Stage.Position.Y));

            double offset = image.MicroscopeData.Stage.Position.A;
            vecDisplacement.Height *= (float)Math.Cos(offset);   // correction for image rotation offset

            // convert signed physical dimensions into pixel dimensions relative to image center.
            var vecPixRelative = ConvertVector(context,
                image.ReferenceTransformation.Value,    // transformation                              
                new PointF(
                    (float)image.MicroscopeData.Stage.Position.X,
                    (float)image.MicroscopeData.Stage.Position.Y),
                CoordinateSystem.Image,            // from
                CoordinateSystem.Pixel,            // to
                vecDisplacement);

            Log.Developer2.Information(
                "Pixel Vector (relative) = (" + vecPixRelative.Width + "," + vecPixRelative.Height + ")");
            // The pixel size has to be scaled by the binning of the image to get the correct value.
            string cameraName = image.MicroscopeData.Acquisition.Camera.Name;
            Log.Developer2.Information("Camera Name = " + cameraName);

            // Binning comes from the camera in TEM and from the scan resolution in STEM. Any other
            // column mode throws.
            Point binning = GetCameraBinningFromImage(image);
            Log.Developer2.Information("Binning = (" + binning.X + "," + binning.Y + ")");

            // The centre is scaled up by binning so that its sum with the relative vector is in
            // unbinned pixels. The division below brings the sum back to the image's own pixel
            // grid.
            var imageCenterUnbinned =
                new SizeF(
                    width: binning.X * image.Size.Width / 2,
                    height: binning.Y * image.Size.Height / 2);

            Log.Developer2.Information("Image Size = (" + image.Size.Width + "," + image.Size.Height + ")");
            Log.Developer2.Information("ImageCenterUnbinnedImage = (" + imageCenterUnbinned.Width + "," +
                                        imageCenterUnbinned.Height + ")");

            var pixPosUnbinned = vecPixRelative + imageCenterUnbinned;
            //dimensionless and relative to image origin
            var pixPosBinned =
                new SizeF(pixPosUnbinned.Width / binning.X, pixPosUnbinned.Height / binning.Y);

            Log.Developer2.Information(
                "PixPosBinned = (" + pixPosBinned.Width + "," + pixPosBinned.Height + ")");

            // return the position relative to image origin.
            return new PointF(pixPosBinned.Width, pixPosBinned.Height);
        }

        /// <summary>
        /// Builds a diagonal matrix of the parent's physical pixel size for the context, with no
        /// rotation, shear or offset, tagged in meters. ConvertVector reads back only the diagonal.
        /// </summary>
        public Rendario.SharedObjects.PhysicalTransformation GetReferenceMatrix(MicroscopeImagingContext context)
        {
            var pixelSize = Parent.CameraCalibration.GetPhysicalPixelSize(context);
            return new Rendario.SharedObjects.PhysicalTransformation(
                new Matrix(
                    m11: pixelSize.Width,
                    m12: 0,
                    m21: 0,
                    m22: pixelSize.Height,
                    offsetX: 0,
                    offsetY: 0), Rendario.Common.Types.Unit.Meter);
        }

        /// <summary>
        /// All three overloads ignore any context and go through GetStagePositionUsingImage.
        /// </summary>
        public Rendario.SharedObjects.StagePosition GetStagePosition(Rendario.SharedObjects.MicroscopeImage image, PointF pixPos)
        {
            return GetStagePositionUsingImage(image, pixPos);
        }

        /// <summary>
        /// The Point argument reaches the PointF parameter through the implicit Point-to-PointF
        /// conversion.
        /// </summary>
        public Rendario.SharedObjects.StagePosition GetStagePosition(Rendario.SharedObjects.MicroscopeImage image, Point pixPos)
        {
            return GetStagePositionUsingImage(image, pixPos);
        }

        public Rendario.SharedObjects.StagePosition GetStagePosition(MicroscopeImagingContext context, Rendario.SharedObjects.MicroscopeImage image, PointF pixPos)
        {
            return GetStagePositionUsingImage(image, pixPos);
        }

        /// <summary>
        /// The coordinate system is ignored; only the magnification table decides.
        /// </summary>
        public bool IsCalibrated(MicroscopeImagingContext context, CoordinateSystem coordinateSystem)
        {
            return IsCalibrated(context);
        }

        /// <summary>
        /// Picks the table index by projector mode: the magnification index in imaging and the
        /// camera length index in diffraction. Any other mode throws CalibrationsAccessException.
        /// The index and camera name are then checked against
        /// OfflineNominalAndCalibratedMagnifications.
        /// </summary>
        public bool IsCalibrated(MicroscopeImagingContext context)
        {
            var magIndex = 0;
            switch (context.ProjectorMode)
            {
                case ProjectionMode.Imaging:
                    magIndex = context.MagnificationIndex;
                    break;
                case ProjectionMode.Diffraction:
                    magIndex = context.CameraLengthIndex;
                    break;
                default:
                    throw new CalibrationsAccessException("Projection mode " + context.ProjectorMode +
                                                          " is not supported.");
            }

            return OfflineNominalAndCalibratedMagnifications.IsCalibrated(context.CameraName, magIndex);
        }

        /// <summary>
        /// Starts at (0, 0) and is filled per column mode. TEM uses the camera's binning, and STEM
        /// uses the width and height that GetSTEMBinning returns for the scan resolution. Any other
        /// mode throws.
        /// </summary>
        private static Point GetCameraBinningFromImage(Rendario.SharedObjects.MicroscopeImage image)
        {
            var bin = new Point(0, 0);
            switch (image.MicroscopeData.Optics.ColumnOperatingMode)
            {
                case Rendario.SharedObjects.ColumnOperatingMode.TEM:
                    bin = image.MicroscopeData.Acquisition.Camera.Binning;
                    break;
                case Rendario.SharedObjects.ColumnOperatingMode.STEM:
                    {
                        var size = Rendario.Applications.Common.Omp.Interface.HelperClasses.Conversions.GetSTEMBinning(
                            image.MicroscopeData.Acquisition.ScanSettings.Resolution);
                        bin.X = size.Width;
                        bin.Y = size.Height;
                    }
                    break;
                default:
                    throw new CalibrationsAccessException("Column operating mode is unknown.");
            }

            return bin;
        }

        /// <summary>
        /// Dispatches on the source system first. A Pixel source goes to ConvertFromPixel even when
        /// the target is Pixel, which then throws. A Pixel target goes to ConvertToPixel. Any other
        /// pair returns the vector unchanged. stagePosition is accepted but not used.
        /// </summary>
        private SizeF ConvertVector(SizeF pixelSize, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to,
            SizeF vector)
        {
            if (from == CoordinateSystem.Pixel)
            {
                var vOut = (SizeF)ConvertFromPixel(vector, pixelSize, to);
                return vOut;
            }
            if (to == CoordinateSystem.Pixel)
            {
                var vOut = (SizeF)ConvertToPixel(vector, pixelSize, from);
                return vOut;
            }

            {
                // Compustage, Specimen and Image are treated alike, so between two physical
                // systems the vector is passed through.
                var vOut = vector;
                return vOut;
            }
        }

        /// <summary>
        /// Divides by the pixel size and negates y. Example: (2e-8, 3e-8) with pixel size (1e-8,
        /// 1e-8) gives (2, −3). A source outside Compustage, Specimen and Image throws
        /// NotImplementedException. A zero pixel size gives float infinities or NaN.
        /// </summary>
        private SizeF ConvertToPixel(SizeF physicalVector, SizeF pixelSize, CoordinateSystem from)
        {
            if ((from == CoordinateSystem.Compustage) || (from == CoordinateSystem.Specimen)
                || (from == CoordinateSystem.Image))
            {
                // sign conversion of y coordinate.
                return new SizeF(1 * physicalVector.Width / pixelSize.Width,
                    -1 * physicalVector.Height / pixelSize.Height);
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reverses ConvertToPixel by multiplying by the pixel size and negating y: (2, −3) with
        /// pixel size 1e-8 returns (2e-8, 3e-8). A target other than the three physical systems
        /// throws.
        /// </summary>
        private SizeF ConvertFromPixel(SizeF pixelVector, SizeF pixelSize, CoordinateSystem to)
        {
            if ((to == CoordinateSystem.Compustage) || (to == CoordinateSystem.Specimen) ||
                (to == CoordinateSystem.Image))
            {
                return new SizeF(1 * pixelVector.Width * pixelSize.Width, -1 * pixelVector.Height * pixelSize.Height);
                // sign conversion of y coordinate.
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds the physical offset of pixPos from the image centre to the image's stage X and Y,
        /// and copies Z, A and B unchanged. Example: 1024×1024 image, pixel size 1e-8, pixPos (612,
        /// 412): relative (100, −100), which becomes (1e-6, 1e-6) after the y flip. Binning and the
        /// stage A angle play no part here, unlike in GetPixelPosition.
        /// </summary>
        private Rendario.SharedObjects.StagePosition GetStagePositionUsingImage(Rendario.SharedObjects.MicroscopeImage image, PointF pixPos)
        {
            // A copy of the image's stage position (a class): the image keeps its own.
            var position = image.MicroscopeData.Stage.Position;
            var result = new Rendario.SharedObjects.StagePosition(position.X, position.Y, position.Z, position.A, position.B);

            SizeF pixelSize;
            // The pixel size must come from the image's SpatialScale. Without it an
            // ArgumentException is raised instead of falling back to a calibration.
            if (image.SpatialScale.HasValue)
            {
                pixelSize = new SizeF((float)image.SpatialScale.Value.PixelSize.X.Value, (float)image.SpatialScale.Value.PixelSize.Y.Value);
            }
            else
            {
                throw new ArgumentException("The supplied image does not have a pixel size in its metadata");
            }

            var pixRelative = new PointF(
                x: pixPos.X - (image.Size.Width / 2),
                y: pixPos.Y - (image.Size.Height / 2));

            var vCompustage = ConvertFromPixel(
                new SizeF(pixRelative.X, pixRelative.Y),
                pixelSize,
                CoordinateSystem.Image);

            result.X += vCompustage.Width;
            result.Y += vCompustage.Height;
            return result;
        }
    }
}
