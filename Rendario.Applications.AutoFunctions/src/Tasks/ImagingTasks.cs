using System;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Imaging;

namespace Rendario.Applications.Common.Tasks
{
    /// <summary>
    /// How closely a task aligns; the closer, the longer it takes.
    /// </summary>
    public enum AccuracyLevel
    {
        Default,
        Rough,
        Normal,
        Precise
    }

    /// <summary>
    /// Takes one image with the instrument.
    /// </summary>
    public interface IImagingTask
    {
        RawImage AcquireImage();
    }

    /// <summary>
    /// Takes a camera image with the camera named in the acquisition settings, or the current
    /// camera when the settings name none.
    /// </summary>
    public class AcquireImageTask : IImagingTask
    {
        private readonly IAcquisition acquisition;

        /// <summary>
        /// A null acquisition uses the instrument's.
        /// </summary>
        public AcquireImageTask(IAcquisition acquisition = null)
        {
            this.acquisition = acquisition;
        }

        public SharedObjects.Acquisition AcquisitionSettings { get; set; }

        public bool ContinuousAcquisition { get; set; }

        public string AcquisitionDescription { get; set; }

        public bool DriftCorrectedFrameIntegration { get; set; }

        public int IntegrationCount { get; set; } = 1;

        public bool UnblankBeamBeforeAcquisition { get; set; }

        public RawImage AcquireImage()
        {
            var instrument = OmpFactory.Instrument;
            if (UnblankBeamBeforeAcquisition && instrument.Column.Optics.IsBeamBlanked())
            {
                instrument.Column.Optics.UnBlankBeam();
            }

            return AcquireCameraImage(acquisition ?? instrument.Acquisition, AcquisitionSettings);
        }

        internal static RawImage AcquireCameraImage(IAcquisition acquisition, SharedObjects.Acquisition settings)
        {
            var cameraName = settings?.Camera?.Name;
            var camera = string.IsNullOrEmpty(cameraName)
                ? acquisition.CurrentCamera
                : acquisition.AvailableCameras.FirstOrDefault(c => c.Name == cameraName);
            if (camera == null)
            {
                throw new InvalidOperationException($"Camera '{cameraName}' is not available.");
            }

            var acqParams = camera.GetDefaultAcqParams();
            if (settings != null)
            {
                acqParams.FromSharedAcquisition(settings);
            }

            return camera.AcquireImage(acqParams).RawImage;
        }
    }

    /// <summary>
    /// Takes a camera image as the live view does, with the given acquisition settings.
    /// </summary>
    public class AcquireImageLiveAcquisitionTask : IImagingTask
    {
        private readonly IAcquisition acquisition;

        /// <summary>
        /// A null acquisition uses the instrument's.
        /// </summary>
        public AcquireImageLiveAcquisitionTask(IAcquisition acquisition)
        {
            this.acquisition = acquisition;
        }

        public SharedObjects.Acquisition AcquisitionSettings { get; set; }

        public RawImage AcquireImage()
        {
            return AcquireImageTask.AcquireCameraImage(acquisition ?? OmpFactory.Instrument.Acquisition, AcquisitionSettings);
        }
    }

    /// <summary>
    /// Takes an image with the fluorescent screen camera.
    /// </summary>
    public class AcquireFlucamImageTask : IImagingTask
    {
        public bool OptimizeGainAndExposureTime { get; set; }

        public bool ReturnDewarpedImages { get; set; }

        public double ExposureTime { get; set; } = 0.1;

        public double Gain { get; set; } = 1.0;

        public RawImage AcquireImage()
        {
            var acquisition = OmpFactory.Instrument.Acquisition;
            var flucam = acquisition.FindFluCam();
            if (flucam == null)
            {
                throw new InvalidOperationException("The instrument has no fluorescent screen camera.");
            }

            return acquisition.AcquireCcdImage(flucam, ExposureTime, Gain);
        }
    }

    /// <summary>
    /// Takes a STEM image with one scanning detector.
    /// </summary>
    public class AcquireStemImageTask : IImagingTask
    {
        private readonly IAcquisition acquisition;

        /// <summary>
        /// A null acquisition uses the instrument's.
        /// </summary>
        public AcquireStemImageTask(IAcquisition acquisition)
        {
            this.acquisition = acquisition;
        }

        public string AcquisitionDescription { get; set; }

        public bool BlankBeamAfterAcquisition { get; set; }

        public bool DriftCorrectedFrameIntegration { get; set; }

        public int IntegrationCount { get; set; } = 1;

        public bool ParkBeamInCenter { get; set; }

        public bool UnBlankBeamBeforeAcquisition { get; set; }

        public SharedObjects.ScanningDetector ScanningDetector { get; set; }

        public RasterScanParams RasterScanParams { get; set; }

        public RawImage AcquireImage()
        {
            var instrument = OmpFactory.Instrument;
            var optics = instrument.Column.Optics;
            if (UnBlankBeamBeforeAcquisition && optics.IsBeamBlanked())
            {
                optics.UnBlankBeam();
            }

            try
            {
                return (acquisition ?? instrument.Acquisition).AcquireImage(ScanningDetector, RasterScanParams);
            }
            finally
            {
                if (BlankBeamAfterAcquisition)
                {
                    optics.BlankBeam();
                }
            }
        }
    }
}

namespace Rendario.Applications.Common.Services
{
    using Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions;
    using Rendario.Applications.Functions.Autofunctions;

    /// <summary>
    /// Turns the camera settings a client gives into the acquisition settings of the instrument
    /// layer.
    /// </summary>
    public static class AcquisitionSettingsRetriever
    {
        public static SharedObjects.Acquisition Retrieve(TemAcquisitionSettings acquisitionSettings)
        {
            return acquisitionSettings.ToSharedObjectsAcquisition();
        }
    }
}
