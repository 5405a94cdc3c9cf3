/*
 * Declares the calibration contracts that the rest of the program reaches through
 * ICalibrationService. There is one interface per calibration group, plus enums that choose a
 * coordinate system, a calibration type, a focus side or a filter for those methods, and one
 * exception type. Most lookups take a MicroscopeImagingContext. The camera group takes
 * IMicroscopeImagingContext instead, which exposes only the camera name, magnification index and
 * instrument mode. Autofocus results are written through IAutofocusCalibrationWrite, which
 * ICalibrationService does not offer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Common.Quantities;

namespace Rendario.Applications.Common.CalibrationsAccess
{
    /// <summary>
    /// Gives the from and to ends of IBasicCalibration's ConvertAngle, ConvertVector and
    /// SignOfDeterminant, for example Pixel to Specimen. It is also the system that its
    /// GetCalibrationDate and IsCalibrated report on.
    /// </summary>
    public enum CoordinateSystem
    {
        Pixel,
        Image,
        Specimen,
        Compustage
    }

    /// <summary>
    /// Selects which autofocus calibration IAutofocusCalibration.GetCalibrationDate and
    /// IsCalibrated report on; IsCalibrated also has an overload without it.
    /// </summary>
    public enum AutoFocusCalibrationType
    {
        BeamTilt,
        Astigmatism,
        EucentricCorrection
    }

    public enum CameraCalibrationType
    {
        Magnification,
        PixelSize,
        Rotation
    }

    /// <summary>
    /// Passed to IBeamRadiusCalibration.GetIntensity and GetMaxReacheableBeamRadius; GetBeamRadius
    /// from an intensity takes no focus mode.
    /// </summary>
    public enum BeamRadiusCalibrationFocusMode
    {
        Overfocus,
        Underfocus
    }

    /// <summary>
    /// GetNearestCalibratedMagnification defaults this filter to AllOpticalModes when the caller
    /// gives none.
    /// </summary>
    public enum OpticalModeFilter
    {
        AllOpticalModes,
        CurrentOpticalMode
    }

    /// <summary>
    /// Only the longest overloads of GetCalibratedMagnifications and
    /// GetNearestCalibratedMagnification take this second filter.
    /// </summary>
    public enum MagnificationSelectionFilter
    {
        AllMagnifications,
        CalibratedMagnifications
    }

    /// <summary>
    /// The second constructor keeps the underlying failure as InnerException.
    /// </summary>
    public class CalibrationsAccessException : Exception
    {
        public CalibrationsAccessException(string message) : base(message)
        {
        }

        public CalibrationsAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The calibrations of one microscope, grouped by what they calibrate.
    /// </summary>
    public interface ICalibrationService
    {
        /// <summary>
        /// Each group is settable, so one implementation can be replaced without touching the
        /// others. IStemFocusCalibration, IStemDetectorCalibration and IBetaEucentricCalibration
        /// declare no members, so through these three properties nothing can be called.
        /// </summary>
        IAutofocusCalibration AutofocusCalibration { get; set; }
        IBasicCalibration BasicCalibration { get; set; }
        IBeamRadiusCalibration BeamRadiusCalibration { get; set; }
        ICameraCalibration CameraCalibration { get; set; }
        ISTEMCalibration STEMCalibration { get; set; }
        IStemFocusCalibration StemFocusCalibration { get; set; }
        IStemDetectorCalibration StemDetectorCalibration { get; set; }
        IBetaEucentricCalibration BetaEucentricCalibration { get; set; }
        void Refresh();
    }

    public interface IBasicCalibration
    {
        double StagePivotRadius { get; }
        Rendario.SharedObjects.StagePosition ConvertCartesianToPolar(Rendario.SharedObjects.StagePosition cartesian);
        Rendario.SharedObjects.StagePosition ConvertPolarToCartesian(Rendario.SharedObjects.StagePosition polar);
        /// <summary>
        /// Returns the sign of the determinant for the conversion between two coordinate systems
        /// under a reference matrix; a negative sign means the conversion reverses orientation, as
        /// a mirror does.
        /// </summary>
        int SignOfDeterminant(Rendario.SharedObjects.PhysicalTransformation refMat, CoordinateSystem from, CoordinateSystem to);
        double GetTemRotation();
        /// <summary>
        /// ConvertAngle and ConvertVector have four overloads each: with or without a
        /// MicroscopeImagingContext, and with or without a reference matrix. The stage position is
        /// nullable in every one of them.
        /// </summary>
        double ConvertAngle(PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle);
        double ConvertAngle(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle);
        double ConvertAngle(Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle);
        double ConvertAngle(MicroscopeImagingContext context, Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle);
        double GetFastScanDirectionHorizontal();
        double GetTiltAxisOrientation();
        double GetTiltAxisOrientation(Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition);
        double GetTiltAxisOrientation(MicroscopeImagingContext context, PointF? stagePosition);
        SizeF ConvertVector(PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);
        SizeF ConvertVector(MicroscopeImagingContext context, Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);
        SizeF ConvertVector(Rendario.SharedObjects.PhysicalTransformation refMat, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);
        SizeF ConvertVector(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);
        DateTime GetCalibrationDate(MicroscopeImagingContext context, CoordinateSystem coordinateSystem);
        /// <summary>
        /// GetPixelPosition and GetStagePosition convert in opposite directions between a pixel of
        /// a MicroscopeImage and a StagePosition; GetStagePosition accepts either integer or
        /// fractional pixels.
        /// </summary>
        PointF GetPixelPosition(Rendario.SharedObjects.MicroscopeImage image, Rendario.SharedObjects.StagePosition stagePos);
        PointF GetPixelPosition(MicroscopeImagingContext context, Rendario.SharedObjects.MicroscopeImage image, Rendario.SharedObjects.StagePosition stagePos);
        /// <summary>
        /// Returns a PhysicalTransformation, the same type that MicroscopeImage carries as
        /// ReferenceTransformation and that the refMat parameters take.
        /// </summary>
        Rendario.SharedObjects.PhysicalTransformation GetReferenceMatrix(MicroscopeImagingContext context);
        Rendario.SharedObjects.StagePosition GetStagePosition(Rendario.SharedObjects.MicroscopeImage image, PointF pixPos);
        Rendario.SharedObjects.StagePosition GetStagePosition(Rendario.SharedObjects.MicroscopeImage image, Point pixPos);
        Rendario.SharedObjects.StagePosition GetStagePosition(MicroscopeImagingContext context, Rendario.SharedObjects.MicroscopeImage image, PointF pixPos);
        /// <summary>
        /// Asks about one coordinate system, or about the context as a whole when none is given.
        /// </summary>
        bool IsCalibrated(MicroscopeImagingContext context, CoordinateSystem coordinateSystem);
        bool IsCalibrated(MicroscopeImagingContext context);
    }

    public interface ICameraCalibration
    {
        SizeF FlucamReferenceImageSize { get; }
        double GetCalibratedMagnification(IMicroscopeImagingContext context);
        List<CalibratedMagnification> GetCalibratedMagnifications(IMicroscopeImagingContext context, OpticalModeFilter filter, MagnificationSelectionFilter magFilter);
        List<CalibratedMagnification> GetCalibratedMagnifications(IMicroscopeImagingContext context, OpticalModeFilter filter);
        List<CalibratedMagnification> GetCalibratedMagnifications(IMicroscopeImagingContext context);
        double GetCameraMagnificationFactor(string cameraName);
        SizeF GetCameraPixelSize(string cameraName);
        PointF GetCameraPosition(string cameraName);
        double GetCameraRotation(string cameraName);
        /// <summary>
        /// Camera lookups by name take no context; the counts-to-electrons factor also varies with
        /// binning and high tension.
        /// </summary>
        double GetCountsToElectrons(string cameraName, int binning, int highTension);
        CalibratedMagnification GetNearestCalibratedMagnification(IMicroscopeImagingContext context, int nominalValue, OpticalModeFilter filter, MagnificationSelectionFilter magFilter);
        CalibratedMagnification GetNearestCalibratedMagnification(IMicroscopeImagingContext context, int nominalValue, OpticalModeFilter filter = OpticalModeFilter.AllOpticalModes);
        /// <summary>
        /// Returns two results through out parameters: the magnification nearest to the desired
        /// pixel size, and the pixel size it is calibrated to.
        /// </summary>
        void GetNearestMagnification(IMicroscopeImagingContext context, double desiredPixelSize, out CalibratedMagnification magnification, out double calibratedPixelSize);
        SizeF GetPhysicalPixelSize(IMicroscopeImagingContext context);
        bool IsCalibrated(IMicroscopeImagingContext context, CameraCalibrationType calType);
        /// <summary>
        /// The two scaling methods convert a pixel vector between an image of the given size and
        /// FlucamReferenceImageSize, in opposite directions.
        /// </summary>
        SizeF ScaleFromFluCamReferenceImageSize(SizeF pixelVector, Size imageSize);
        SizeF ScaleToFluCamReferenceImageSize(SizeF pixelVector, Size imageSize);
    }

    public interface IAutofocusCalibration
    {
        SizeF AstigmatismToStigmatorOffset(MicroscopeImagingContext context, double astigmatism, double astigmatismAngle);
        SizeF GetBeamTiltVector(MicroscopeImagingContext context);
        /// <summary>
        /// Returns two beam tilt vectors through out parameters, just as
        /// ImageShiftToDefocusAndAstigmatism takes two image shifts.
        /// </summary>
        void GetBeamTiltVectors(MicroscopeImagingContext context, out SizeF beamTilt1, out SizeF beamTilt2);
        DateTime GetCalibrationDate(MicroscopeImagingContext context, AutoFocusCalibrationType calibrationType);
        double GetDefaultBeamTiltStep(MicroscopeImagingContext context);
        double GetEucentricCorrectionCalibration(MicroscopeImagingContext context);
        /// <summary>
        /// The overload without a context is like WriteEucentricCorrectionCalibration, which writes
        /// its z without one.
        /// </summary>
        double GetEucentricCorrectionCalibration();
        /// <summary>
        /// Takes a SizeF shift, the type that ImageShift.Measure reports, and returns a defocus
        /// along with an angular error through an out parameter.
        /// </summary>
        double ImageShiftToDefocus(MicroscopeImagingContext context, SizeF imageShift, out double angularError);
        void ImageShiftToDefocusAndAstigmatism(MicroscopeImagingContext context, SizeF imageShift1, SizeF imageShift2, out double defocus, out double astigmatism, out double astigmatismAngle, out double angularError);
        bool IsCalibrated(MicroscopeImagingContext context, AutoFocusCalibrationType calibrationType);
        bool IsCalibrated(MicroscopeImagingContext context);
    }

    public interface IAutofocusCalibrationWrite
    {
        /// <summary>
        /// Kept apart from IAutofocusCalibration, so only code that holds this interface can write
        /// the defocus factor and the two Matrix2x2 conversions.
        /// </summary>
        void WriteAutofocusCalibration(MicroscopeImagingContext context, double refShiftToDefocus, Matrix2x2 calibratedBeamTilt, Matrix2x2 refAstigmatismToCoils);
        void WriteEucentricCorrectionCalibration(double z);
    }

    public interface IBeamRadiusCalibration
    {
        double GetBeamRadius();
        double GetBeamRadius(Rendario.SharedObjects.Optics context);
        /// <summary>
        /// Returns an Optics, which the GetBeamRadius(Optics) overload accepts.
        /// </summary>
        Rendario.SharedObjects.Optics GetCurrentContext();
        /// <summary>
        /// Converts an intensity to a beam radius, the opposite direction of GetIntensity.
        /// </summary>
        double GetBeamRadius(MicroscopeImagingContext context, double intensity);
        DateTime GetCalibrationDate(MicroscopeImagingContext context);
        double GetIntensity(MicroscopeImagingContext context, double beamRadius, BeamRadiusCalibrationFocusMode focusMode);
        double GetBeamCrossoverIntensity(MicroscopeImagingContext context);
        double GetMaxReacheableBeamRadius(MicroscopeImagingContext context, BeamRadiusCalibrationFocusMode focusMode);
        bool IsCalibrated(MicroscopeImagingContext context);
    }

    public interface ISTEMCalibration
    {
        /// <summary>
        /// Unlike the other members of this interface, it takes no context.
        /// </summary>
        double GetActualMagnificaton();
        bool IsCalibrated(MicroscopeImagingContext context);
        /// <summary>
        /// Converts a beam shift vector to an image shift vector, both SizeF, for the given
        /// context.
        /// </summary>
        SizeF ConvertBeamShiftToImageShift(MicroscopeImagingContext context, SizeF beamShiftVector);
        bool IsCertified(MicroscopeImagingContext context);
        DateTime GetCalibrationDate(MicroscopeImagingContext context);
    }

    /// <summary>
    /// Not held by the offline calibrations; implemented by the online calibrations only.
    /// </summary>
    public interface IStemFocusCalibration
    {
    }

    /// <summary>
    /// Not held by the offline calibrations; implemented by the online calibrations only.
    /// </summary>
    public interface IStemDetectorCalibration
    {
    }

    /// <summary>
    /// Not held by the offline calibrations; implemented by the online calibrations only.
    /// </summary>
    public interface IBetaEucentricCalibration
    {
    }
}
