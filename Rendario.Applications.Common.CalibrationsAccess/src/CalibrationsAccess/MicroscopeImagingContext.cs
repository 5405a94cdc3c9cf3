using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Common.CalibrationsAccess
{
    /// <summary>
    /// The optical state a calibration is looked up for: camera, mode and magnification.
    /// </summary>
    public interface IMicroscopeImagingContext
    {
        string CameraName { get; }
        int MagnificationIndex { get; }
        InstrumentMode InstrumentMode { get; }
    }

    public class MicroscopeImagingContext : IMicroscopeImagingContext
    {
        /// <summary>
        /// The camera name the STEM calibrations are kept under.
        /// </summary>
        public const string StemCameraName = "STEM";

        public string CameraName { get; set; }

        public int MagnificationIndex { get; set; }

        public int CameraLengthIndex { get; set; }

        public InstrumentMode InstrumentMode { get; set; }

        public OpticalMode OpticalMode { get; set; }

        public ProjectionMode ProjectorMode { get; set; }

        /// <summary>
        /// Reads the context from the instrument. In STEM the camera name is "STEM"; otherwise it
        /// is the name of the current camera, or "Default" when the instrument has none. The
        /// context is read anew on every call, so forceRefresh changes nothing.
        /// </summary>
        public static MicroscopeImagingContext GetCurrentContext(bool forceRefresh)
        {
            var instrument = OmpFactory.Instrument;
            var projection = instrument.Column.Optics.Projection;
            var context = new MicroscopeImagingContext
            {
                InstrumentMode = instrument.Mode,
                MagnificationIndex = (int)projection.MagnificationIndex,
                CameraLengthIndex = (int)projection.CameraLengthIndex,
                OpticalMode = projection.OpticalMode,
                ProjectorMode = projection.Mode
            };

            if (context.InstrumentMode == InstrumentMode.STEM)
            {
                context.CameraName = StemCameraName;
            }
            else
            {
                context.CameraName = instrument.Acquisition.CurrentCamera?.Name ?? "Default";
            }

            return context;
        }

        public override string ToString()
        {
            return $"{InstrumentMode} {CameraName} magnification index {MagnificationIndex}";
        }
    }

    /// <summary>
    /// A nominal magnification with its calibrated value and the index the microscope gives it.
    /// </summary>
    public class CalibratedMagnification
    {
        public CalibratedMagnification(double nominalValue, double calibratedValue, int index)
            : this(nominalValue, calibratedValue, index, null, null, null, null)
        {
        }

        public CalibratedMagnification(double nominalValue, double calibratedValue, int index, OpticalMode? opticalMode, OpticalSubMode? opticalSubMode, double? imageRotation, ObjectiveLensMode? objectiveLensMode)
        {
            NominalValue = nominalValue;
            CalibratedValue = calibratedValue;
            Index = index;
            OpticalMode = opticalMode;
            OpticalSubMode = opticalSubMode;
            ImageRotation = imageRotation;
            ObjectiveLensMode = objectiveLensMode;
        }

        public double NominalValue { get; }

        public double CalibratedValue { get; }

        public int Index { get; }

        public OpticalMode? OpticalMode { get; }

        public OpticalSubMode? OpticalSubMode { get; }

        public double? ImageRotation { get; }

        public ObjectiveLensMode? ObjectiveLensMode { get; }

        public override string ToString()
        {
            return $"{Index}: {NominalValue}x (calibrated {CalibratedValue}x) {OpticalMode} {OpticalSubMode}";
        }
    }
}
