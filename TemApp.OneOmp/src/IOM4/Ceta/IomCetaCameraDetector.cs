/*
 * Exposes a Ceta camera of the server to OMP in two forms, both reading the combined-sub-frames
 * range from the server detector. IomCetaCameraDetector drives the camera directly and builds its
 * Ceta context through the base class's CreateIomCameraContext. IomCetaFCapCameraDetector goes
 * through camera capabilities: it reads the fraction limit from a dose-fraction recording mode,
 * and each context, preview or acquisition-and-preview request builds a new object over the given
 * acquisition mode. CapCetaFCameraContext holds the Ceta read-out options as plain values on the
 * context, beside the capabilities mode.
 */
using System;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using IomAcquisitionCameraRCW;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Camera;
using TemApp.OneOmp.IOM4.CameraCapabilities;
using ICetaFCameraContext = Rendario.Applications.Common.Omp.Interface.Interface.ICetaFCameraContext;

namespace TemApp.OneOmp.IOM4.Ceta
{
    /// <summary>
    /// A Ceta camera of the IOM server.
    /// </summary>
    public class IomCetaCameraDetector : IomCameraDetector<ICeta>, IIomCetaCameraDetector
    {
        public IomCetaCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ICeta iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }

        /// <summary>
        /// The explicit interface member below forwards to this protected virtual property, so a
        /// subclass that overrides it changes what IIomCetaCameraDetector reports.
        /// </summary>
        protected virtual RangeData<int> SupportedNumberOfCombinedSubFramesRange => IOMCameraDetector.SupportedNumberOfCombinedSubFramesRange.ToRangeData(false);

        /// <summary>
        /// Uses the base class's context factory and passes the acquisition mode on unchanged; the
        /// interface member below forwards here, so an override takes effect through the interface
        /// too.
        /// </summary>
        protected virtual IDisposable<ICetaCameraContext> CreateCetaCameraContext(ICapCameraAcquisitionMode acquisitionMode) => CreateIomCameraContext(acquisitionMode);

        RangeData<int> IIomCetaCameraDetector.SupportedNumberOfCombinedSubFramesRange => SupportedNumberOfCombinedSubFramesRange;

        IDisposable<ICetaCameraContext> IIomCetaCameraDetector.CreateCetaCameraContext(ICapCameraAcquisitionMode acquisitionMode) => CreateCetaCameraContext(acquisitionMode);
    }

    /// <summary>
    /// A Ceta camera driven through camera capabilities (the Ceta-F): fractions, preview and acquisition-and-preview tasks.
    /// </summary>
    public class IomCetaFCapCameraDetector : IomCapCameraDetector<ICeta>, IIomCetaFCameraDetector
    {
        public IomCetaFCapCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ICeta iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }

        protected virtual RangeData<int> SupportedNumberOfCombinedSubFramesRange => IOMCameraDetector.SupportedNumberOfCombinedSubFramesRange.ToRangeData(false);

        /// <summary>The most dose fractions the camera's fractionation allows for the recording mode.</summary>
        protected virtual int MaximumNumberOfDoseFractions => CacheProperty(() =>
        {
            // The limit is read from a temporary DoseFractionRecording mode, which the using block
            // disposes once the number has been read; the whole lambda is handed to CacheProperty.
            using (var mode = CreateCameraAcquisitionMode(CapAcquisitionMode.DoseFractionRecording))
            {
                return mode.Object.DoseFractionation.FractionationSettings.MaxNumberOfFractions;
            }
        });

        RangeData<int> IIomCetaCameraDetector.SupportedNumberOfCombinedSubFramesRange => SupportedNumberOfCombinedSubFramesRange;
        int IIomPreviewCameraDetector.MaximumNumberOfDoseFractions => MaximumNumberOfDoseFractions;

        /// <summary>
        /// Ceta and Ceta-F contexts are both the same CapCetaFCameraContext type, and each call
        /// builds a new one over this detector and the given mode, wrapped by ToDisposable.
        /// </summary>
        IDisposable<ICetaCameraContext> IIomCetaCameraDetector.CreateCetaCameraContext(ICapCameraAcquisitionMode acquisitionMode)
            => new CapCetaFCameraContext(PlatformAccess, this, acquisitionMode).ToDisposable();

        IDisposable<ICetaFCameraContext> IIomCetaFCameraDetector.CreateCetaFCameraContext(ICapCameraAcquisitionMode acquisitionMode)
            => new CapCetaFCameraContext(PlatformAccess, this, acquisitionMode).ToDisposable();

        /// <summary>
        /// Preview objects are also new on each call; the acquisition-and-preview task gets only
        /// the platform access and the mode, while the preview context gets this detector.
        /// </summary>
        IDisposable<ICameraAcquisitionAndPreviewTask> IIomPreviewCameraDetector.CreateAcquisitionAndPreviewTask(ICapCameraAcquisitionMode acquisitionMode)
            => new CapCameraAcquisitionAndPreviewTask(PlatformAccess, acquisitionMode).ToDisposable();

        IDisposable<ICameraPreviewContext> IIomPreviewCameraDetector.CreatePreviewContext(ICapCameraAcquisitionMode acquisitionMode)
            => new CapCameraPreviewContext(this, acquisitionMode).ToDisposable();
    }

    /// <summary>
    /// The context of a Ceta-F acquisition, kept in the camera-capabilities acquisition mode. The Ceta read-out
    /// options the mode does not offer are kept here for the acquisition.
    /// </summary>
    public class CapCetaFCameraContext : CapFractionatingCameraContext<IIomCetaFCameraDetector>, ICetaFCameraContext
    {
        public CapCetaFCameraContext(IPlatformAccess platformAccess, IIomCetaFCameraDetector iomCameraDetector, ICapCameraAcquisitionMode acquisitionMode)
            : base(platformAccess, iomCameraDetector, acquisitionMode)
        {
        }

        /// <summary>
        /// These options are auto-properties stored on the context object itself and are not
        /// written into the acquisition mode, so they start as false, false and an empty size.
        /// </summary>
        bool ICetaCameraContext.CloseShutterDuringReadout { get; set; }
        bool ICetaCameraContext.CorrelatedDoubleSampling { get; set; }
        /// <summary>
        /// Combined sub frames starts at 1 rather than at the default of 0.
        /// </summary>
        int ICetaCameraContext.NumberOfCombinedSubFrames { get; set; } = 1;
        System.Drawing.Size ICetaCameraContext.PixelSkipping { get; set; }
    }
}
