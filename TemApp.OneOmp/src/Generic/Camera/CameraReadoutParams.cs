/*
 * Caches a camera's readout settings and validates changes to them. The overridden Initialize
 * opens a temporary single-acquisition mode and camera context, copies area, fixed area, maximum
 * area, binnings, binning modes and current binning into fields, and disposes both. Every
 * interface member wraps its access in EnsureInitialized from the InitializableModel base. Setters
 * check area and binning against the cached limits and store the result only in the fields.
 * Frame-rate members are not backed here and throw NotImplementedException.
 */
using Rendario.Applications.Common.Omp.Interface;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface.Types;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Models;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Generic.Camera
{
    public class CameraReadoutParams : InitializableModel, ICameraReadoutParams
    {
        /// <summary>
        /// Format text for the NotImplementedException messages, filled with the name of the member
        /// that is not supported.
        /// </summary>
        private const string NotSupported = "{0} not supported by IOM.";

        protected IIomCameraDetector IomCameraDetector { get; }

        protected System.Drawing.Rectangle Area { get; set; }

        protected CameraReadoutArea FixedReadoutArea { get; set; }

        protected System.Drawing.Rectangle MaxArea { get; set; }

        protected IResolution[] SupportedBinnings { get; set; }

        protected BinningMode[] SupportedBinningModes { get; set; }

        protected IResolution Binning { get; set; }

        protected bool IntermediateImages { get; set; }

        public CameraReadoutParams(IIomCameraDetector iomCameraDetector)
        {
            IomCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));
        }

        /// <summary>
        /// The context is built from the acquisition mode's object, so the mode must be created
        /// first. Both are disposed when the using blocks end, and only the values read into the
        /// fields remain.
        /// </summary>
        protected override void Initialize()
        {
            using (var acquisitionMode = IomCameraDetector.CreateCameraAcquisitionMode(CapAcquisitionMode.SingleAcquisition))
            using (var camera = IomCameraDetector.CreateCameraContext(acquisitionMode.Object))
            {
                Area = camera.Object.ReadoutArea;
                FixedReadoutArea = camera.Object.FixedReadoutArea;
                MaxArea = camera.Object.MaximumReadOutArea;
                SupportedBinnings = camera.Object.SupportedBinnings;
                SupportedBinningModes = camera.Object.SupportedBinningModes;
                Binning = camera.Object.PixelBinning;
            }
        }

        #region ICameraReadoutParams Interface

        System.Drawing.Rectangle ICameraReadoutParams.Area
        {
            get => EnsureInitialized(() => Area);
            set => EnsureInitialized(() =>
            {
                // Rectangle.Contains needs the whole area inside MaxArea. With MaxArea
                // 0,0,4096,4096, an area at 1024,1024 sized 2048x2048 passes (it ends at 3072),
                // while one at 2048,2048 sized 4096x4096 ends at 6144 and throws.
                if (!MaxArea.Contains(value))
                {
                    throw new CameraAcqParamsException($"Selected CCD area not supported '{value}'");
                }

                Area = value;
            });
        }

        CameraReadoutArea ICameraReadoutParams.FixedReadoutArea
        {
            get => EnsureInitialized(() => FixedReadoutArea);
            set => EnsureInitialized(() => FixedReadoutArea = value);
        }

        System.Drawing.Rectangle ICameraReadoutParams.MaxArea => EnsureInitialized(() => MaxArea);

        IList<IResolution> ICameraReadoutParams.SupportedBinnings => EnsureInitialized(() => {
            // An empty binning list counts as unsupported, so this getter throws instead of
            // returning an empty list.
            var supportedBinnings = SupportedBinnings.ToReadOnlyCopy();
            if (!supportedBinnings.Any())
            {
                throw new System.NotImplementedException(NotSupported.FormatInvariant("SupportedBinnings"));
            }

            return supportedBinnings;
        });

        /// <summary>
        /// Reading the frame-rate list, or reading or writing the frame rate, always throws.
        /// </summary>
        IList<double> ICameraReadoutParams.SupportedFrameRates => throw new System.NotImplementedException(NotSupported.FormatInvariant("SupportedFrameRates"));

        double ICameraReadoutParams.FrameRate
        {
            get => throw new System.NotImplementedException(NotSupported.FormatInvariant("FrameRate"));
            set => throw new System.NotImplementedException(NotSupported.FormatInvariant("FrameRate"));
        }

        IList<BinningMode> ICameraReadoutParams.SupportedBinningModes => EnsureInitialized(() => SupportedBinningModes.ToReadOnlyCopy());

        IResolution ICameraReadoutParams.Binning
        {
            get => EnsureInitialized(() => Binning);
            set => EnsureInitialized(() =>
            {
                // Contains compares with the default equality of the IResolution instances, and a
                // value that does not match throws before Binning changes.
                if (!SupportedBinnings.Contains(value))
                {
                    throw new CameraAcqParamsException($"Binning value not supported '{value}'.");
                }

                Binning = value;
            });
        }

        bool ICameraReadoutParams.IntermediateImages
        {
            get => EnsureInitialized(() => IntermediateImages);
            set => EnsureInitialized(() => IntermediateImages = value);
        }

        #endregion
    }
}
