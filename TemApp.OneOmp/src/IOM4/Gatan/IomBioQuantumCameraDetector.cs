/*
 * Adapts a Gatan direct-detection camera object of the server to the BioQuantum detector
 * interface. Contexts and tasks are built by the generic IomCameraDetector base. This class
 * narrows the file formats and super-resolution factors that base works with. It also adds a check
 * of which further server interfaces the camera object implements. The explicit interface members
 * forward to protected virtual members or base methods, so subclasses can change behavior without
 * touching the interface.
 */
using System;
using System.Collections.Generic;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using IomAcquisitionCameraRCW;
using ImageFileFormat = Rendario.Applications.Common.Types.ImageFileFormat;
using IFractionationType = Rendario.Applications.Common.Omp.Interface.IFractionationType;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Camera;

namespace TemApp.OneOmp.IOM4.Gatan
{
    /// <summary>
    /// A Gatan BioQuantum camera (K2, K3) of the IOM server. Its fractions are written by the camera's own software into
    /// the storage folder of the context.
    /// </summary>
    public class IomBioQuantumCameraDetector : IomCameraDetector<IGatanDirectDetectionCamera>, IIomBioQuantumCameraDetector
    {
        public IomBioQuantumCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IGatanDirectDetectionCamera iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }

        /// <summary>
        /// Overrides the base list, so only TIFF, MRC and DM4 files are offered for this camera.
        /// </summary>
        protected override IEnumerable<ImageFileFormat> SupportedFileFormats => new[] { ImageFileFormat.Tiff, ImageFileFormat.Mrc, ImageFileFormat.Dm4 };

        /// <summary>
        /// Only the factors 1 and 2 are offered.
        /// </summary>
        protected override IEnumerable<int> SupportedSuperResolutionFactors => new[] { 1, 2 };

        /// <summary>Whether the server's camera object offers the interface <typeparamref name="TIomInterface"/>.</summary>
        protected virtual Result Supports<TIomInterface>() where TIomInterface : class
            => IOMCameraDetector is TIomInterface ? Result.Ok() : Result.Fail($"{Name} does not support {typeof(TIomInterface).Name}.");

        /// <summary>
        /// Example: Supports&lt;T&gt;() on a camera object that does not implement T yields a
        /// failed Result whose message names this detector and the interface. No exception is
        /// thrown.
        /// </summary>
        Result IIomBioQuantumCameraDetector.Supports<TIomInterface>() => Supports<TIomInterface>();

        /// <summary>
        /// The context is built by the base CreateIomCameraContext from the acquisition mode.
        /// </summary>
        IDisposable<Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext> IIomBioQuantumCameraDetector.CreateGatanDirectDetectionCameraContext(ICapCameraAcquisitionMode acquisitionMode, BioQuantumCameraDetectorType cameraType)
            => CreateIomCameraContext(acquisitionMode);

        /// <summary>
        /// The task comes from the base CreateCameraTask for the same acquisition mode.
        /// </summary>
        IDisposable<ICameraTask> IIomBioQuantumCameraDetector.CreateGatanDirectDetectionCameraTask(ICapCameraAcquisitionMode acquisitionMode, BioQuantumCameraDetectorType cameraType)
            => CreateCameraTask(acquisitionMode);
    }
}
