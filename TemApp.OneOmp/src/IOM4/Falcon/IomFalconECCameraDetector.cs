/*
 * Exposes a Falcon camera of the server to OMP in two forms. IomFalconECCameraDetector drives the
 * camera directly: it limits acquisition to snapshot and aligned integrating counting, derives the
 * fraction limit from exposure and frame times, and refuses both preview requests with
 * NotSupportedException. IomFalconECCapCameraDetector goes through camera capabilities, reading
 * the fraction limit from a dose-fraction recording mode and creating preview tasks and
 * CapFalconECContext objects. CapFalconECContext maps electron counting, final-image saving and
 * the recording label onto facets of the capabilities acquisition mode, checking first that the
 * mode supports each one.
 */
using System;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using IomAcquisitionCameraRCW;
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Camera;
using TemApp.OneOmp.IOM4.CameraCapabilities;

namespace TemApp.OneOmp.IOM4.Falcon
{
    /// <summary>
    /// A Falcon camera of the IOM server. Preview during acquisition needs camera capabilities.
    /// </summary>
    public class IomFalconECCameraDetector : IomCameraDetector<IFalconEC>, IIomFalconECCameraDetector
    {
        public IomFalconECCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IFalconEC iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }

        /// <summary>Without camera capabilities every read-out frame can be its own fraction.</summary>
        protected virtual int MaximumNumberOfDoseFractions => (int)(IOMCameraDetector.MaximumExposureTime / IOMCameraDetector.FrameTime);

        /// <summary>
        /// This override offers only these two modes in place of the base list.
        /// </summary>
        protected override Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode[] SupportedAcquisitionModes =>
            new[] { Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode.SnapShot, Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode.ElectronCountingAlignedIntegrating };

        /// <summary>
        /// Forwards to the protected virtual, which divides the maximum exposure time by the frame
        /// time and casts the result to int, dropping any partial frame. For example, an exposure
        /// of 1.0 with a frame time of 0.3 gives 3.33, which becomes 3.
        /// </summary>
        int IIomPreviewCameraDetector.MaximumNumberOfDoseFractions => MaximumNumberOfDoseFractions;

        /// <summary>
        /// The context comes from the base class's CreateIomCameraContext rather than from a
        /// capabilities context, and the acquisition mode is passed on to it.
        /// </summary>
        IDisposable<IFalconECContext> IIomFalconECCameraDetector.CreateFalconECContext(ICapCameraAcquisitionMode acquisitionMode) => CreateIomCameraContext(acquisitionMode);

        /// <summary>
        /// Both preview members always throw, naming the detector through Name, so preview needs
        /// the capabilities detector.
        /// </summary>
        IDisposable<ICameraAcquisitionAndPreviewTask> IIomPreviewCameraDetector.CreateAcquisitionAndPreviewTask(ICapCameraAcquisitionMode acquisitionMode)
            => throw new NotSupportedException($"Preview during acquisition needs camera capabilities, which {Name} does not use.");

        IDisposable<ICameraPreviewContext> IIomPreviewCameraDetector.CreatePreviewContext(ICapCameraAcquisitionMode acquisitionMode)
            => throw new NotSupportedException($"Preview during acquisition needs camera capabilities, which {Name} does not use.");
    }

    /// <summary>
    /// A Falcon camera driven through camera capabilities.
    /// </summary>
    public class IomFalconECCapCameraDetector : IomCapCameraDetector<IFalconEC>, IIomFalconECCameraDetector
    {
        public IomFalconECCapCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IFalconEC iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }

        /// <summary>
        /// The limit is read from the fractionation settings of a temporary DoseFractionRecording
        /// mode, which the using block disposes once the number has been read; the lambda is handed
        /// to CacheProperty.
        /// </summary>
        protected virtual int MaximumNumberOfDoseFractions => CacheProperty(() =>
        {
            using (var mode = CreateCameraAcquisitionMode(CapAcquisitionMode.DoseFractionRecording))
            {
                return mode.Object.DoseFractionation.FractionationSettings.MaxNumberOfFractions;
            }
        });

        int IIomPreviewCameraDetector.MaximumNumberOfDoseFractions => MaximumNumberOfDoseFractions;

        /// <summary>
        /// Each call builds a new CapFalconECContext over this detector and the given mode; the
        /// preview members below likewise build new objects on every call.
        /// </summary>
        IDisposable<IFalconECContext> IIomFalconECCameraDetector.CreateFalconECContext(ICapCameraAcquisitionMode acquisitionMode)
            => new CapFalconECContext(PlatformAccess, this, acquisitionMode).ToDisposable();

        IDisposable<ICameraAcquisitionAndPreviewTask> IIomPreviewCameraDetector.CreateAcquisitionAndPreviewTask(ICapCameraAcquisitionMode acquisitionMode)
            => new CapCameraAcquisitionAndPreviewTask(PlatformAccess, acquisitionMode).ToDisposable();

        IDisposable<ICameraPreviewContext> IIomPreviewCameraDetector.CreatePreviewContext(ICapCameraAcquisitionMode acquisitionMode)
            => new CapCameraPreviewContext(this, acquisitionMode).ToDisposable();
    }

    /// <summary>
    /// The context of a Falcon acquisition, kept in the camera-capabilities acquisition mode; electron counting goes
    /// to the mode's electron counting facet.
    /// </summary>
    public class CapFalconECContext : CapFractionatingCameraContext<IIomFalconECCameraDetector>, IFalconECContext
    {
        public CapFalconECContext(IPlatformAccess platformAccess, IIomFalconECCameraDetector iomCameraDetector, ICapCameraAcquisitionMode acquisitionMode)
            : base(platformAccess, iomCameraDetector, acquisitionMode)
        {
        }

        bool IFalconECContext.ElectronCounting
        {
            // Reports false when the mode has no electron counting facet, without touching that
            // facet.
            get => CapCameraAcquisitionMode.SupportsElectronCounting && CapCameraAcquisitionMode.ElectronCounting.Enabled;
            set
            {
                // Turning counting off on a mode without the facet is ignored, while turning it on
                // throws NotSupportedException.
                if (CapCameraAcquisitionMode.SupportsElectronCounting) CapCameraAcquisitionMode.ElectronCounting.Enabled = value;
                else if (value) throw new NotSupportedException("Electron counting is not supported in this acquisition mode.");
            }
        }

        bool IFalconECContext.RecordFinalImage
        {
            // Reads true when the mode has no dose fraction recording facet, and otherwise returns
            // the facet's SaveIntegratedImage flag.
            get => !CapCameraAcquisitionMode.SupportsDoseFractionRecording || CapCameraAcquisitionMode.DoseFractionRecording.SaveIntegratedImage;
            set
            {
                // The value is written only when the mode has dose fraction recording and also
                // supports saving the integrated image. Otherwise the set is dropped without an
                // error, so a later get can return something other than what was set.
                if (CapCameraAcquisitionMode.SupportsDoseFractionRecording && CapCameraAcquisitionMode.DoseFractionRecording.SupportSavingIntegratedImage)
                    CapCameraAcquisitionMode.DoseFractionRecording.SaveIntegratedImage = value;
            }
        }

        string IFalconECContext.RecordingLabel
        {
            // Without dose fraction recording the label reads as an empty string and a set is
            // ignored; with it, the label is the recording's file name prefix.
            get => CapCameraAcquisitionMode.SupportsDoseFractionRecording ? CapCameraAcquisitionMode.DoseFractionRecording.FileNamePrefix : string.Empty;
            set
            {
                if (CapCameraAcquisitionMode.SupportsDoseFractionRecording) CapCameraAcquisitionMode.DoseFractionRecording.FileNamePrefix = value;
            }
        }
    }
}
