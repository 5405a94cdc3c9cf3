using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;

using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Generic.Gatan
{
    /// <summary>
    /// BioQuantum direct-detection camera. Fractionated acquisitions can run in the background:
    /// AcquireImage returns once exposure ends, and GetAcquisitionResult later collects the image.
    /// </summary>
    public class BioQuantumCameraDetector : BioQuantumCameraDetectorBase
    {
        /// <summary>
        /// Signalled by the camera task's ExposureFinished event, so a background acquisition can
        /// return to the caller before readout completes.
        /// </summary>
        private ManualResetEvent ExposureFinished { get; }

        /// <summary>
        /// A failure on the background task is stored here and rethrown by the next AcquireImage
        /// call.
        /// </summary>
        private bool LastAcquisitionFailed { get; set; }

        private Exception LastAcquisitionException { get; set; }

        private RawImageResult LastAsyncAcquisitionResult { get; set; }

        private Task AcquisitionTask { get; set; }

        protected override bool NeedsCountsToElectronsCalibration =>
            CameraType == BioQuantumCameraDetectorType.K2;

        protected override bool SupportsTiffLzwFileFormat => true;

        protected override bool IsLinearModeSupported => CameraType == BioQuantumCameraDetectorType.K2;

        public BioQuantumCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IIomBioQuantumCameraDetector iomCameraDetector, BioQuantumCameraDetectorType bioQuantumCameraDetectorType)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector, bioQuantumCameraDetectorType)
        {
            // Pushed onto the dispose stack so the wait handle is disposed along with the
            // detector.
            ExposureFinished = DisposeStack.Push(new ManualResetEvent(false));
        }

        protected override IDisposable<IGatanDirectDetectionCameraContext> PrepareCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode, IBioQuantumAcqParams acqParams)
        {
            // The revisor needs the root storage path before
            // SetParametersAndReviseContextForSingleAcquisition runs below.
            var contextWrap = base.PrepareCameraContext(cameraAcquisitionMode, acqParams);
            //Revise context in face of the existing constraints, related to the requested magnification and
            //the active optical mode. This is primarily the responsibility of the CCD Client, but it is
            //OMP duty ti revise it before setting context towards CCD Client. The revisor has to be told
            //about the active root storage path for the revision of the file name and folder
            Revisor.RootStoragePath = RootStoragePath;

            var fractionStorageParams = acqParams.FractionStorageParameters;
            if (fractionStorageParams != null)
            {
                //preserving reference image settings only for fractioning acquisitions, because
                //for K3 these are storage settings, and we may make a mistake saving the fractions - getting irritating popup
                contextWrap.Object.ReferenceImageSettings = new ReferenceImageSettings
                {
                    AcquireDarkReferenceImage = fractionStorageParams.AcquireDarkReferenceImage,
                    AcquireGainReferenceImage = fractionStorageParams.AcquireGainReferenceImage,
                    StoreDarkReferenceImage = fractionStorageParams.StoreDarkReferenceImage,
                    StoreGainReferenceImage = fractionStorageParams.StoreGainReferenceImage
                };
            }
            else
            {
                //for K3 do not acquire/store reference images
                contextWrap.Object.ReferenceImageSettings = new ReferenceImageSettings
                {
                    AcquireDarkReferenceImage = false,
                    AcquireGainReferenceImage = false,
                    StoreDarkReferenceImage = false,
                    StoreGainReferenceImage = false
                };
            }
            Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, contextWrap.Object);
            return contextWrap;
        }

        protected override IDisposable<ICameraTask> CreateCameraTask(ICapCameraAcquisitionMode cameraAcquisitionMode)
        {
            var cameraTaskWrap = base.CreateCameraTask(cameraAcquisitionMode);
            cameraTaskWrap.Object.ExposureFinished += OnExposureFinished;
            return cameraTaskWrap;
        }

        protected override RawImageResult AcquireImage(IBioQuantumAcqParams acqParams)
        {
            // Only one acquisition may run at a time. The previous background task is awaited and
            // any stored failure is rethrown before a new one starts.
            WaitOnPreviousAcquisition();
            ThrowWhenLastAcquisitionFailed();

            // Synchronous acquisition is used unless async is enabled in the configuration,
            // fractionating is on and this is not a preview.
            if (!PlatformAccess.ConfigHelper.DoAsyncAcquisitionsForBioQuantum() || !IsFractionatingEnabled(acqParams) || IsPreviewAcquisition(acqParams))
            {
                return AcquireImageSynchronous(acqParams);
            }

            // Cleared first so GetAcquisitionResult cannot hand back a result from an earlier
            // acquisition.
            LastAsyncAcquisitionResult = null;
            // Reset before the task starts, otherwise a stale signal would let the wait below
            // return at once.
            ExposureFinished.Reset();
            AcquisitionTask = Task.Run(() =>
            {
                try
                {
                    LastAsyncAcquisitionResult = AcquireImageSynchronous(acqParams);
                }
                catch (Exception e)
                {
                    LastAcquisitionFailed = true;
                    LastAcquisitionException = e;
                }
            });

            // Returns null after exposure, or after the timeout, while readout goes on in the
            // background. The image comes from GetAcquisitionResult.
            WaitForExposureFinishedEvent(acqParams);
            return null;
        }

        protected override void ProcessImage(RawImage image, IGatanDirectDetectionCameraContext context)
        {
            if (!context.ElectronCounting || context.StoredSuperResolutionFactor <= 1)
            {
                return;
            }

            //Any Summed or Saved image in counting mode needs to be multiplied by the UnbinningFactor (4) to retain the same amount of incident electrons.
            var unbinningFactor = context.StoredSuperResolutionFactor * context.StoredSuperResolutionFactor;
            RIPL.Basic.Multiply(image, unbinningFactor, image);
        }

        protected override RawImageResult GetAcquisitionResult()
        {
            // Blocks until the background task ends and rethrows its exception if it faulted. The
            // result is null when the task failed or never ran.
            WaitOnPreviousAcquisition();
            return LastAsyncAcquisitionResult;
        }

        public virtual void PrepareOffloadingWithContext(IBioQuantumAcqParams bioQuantumAcqParams, ISharedDisposable<ICapCameraAcquisitionMode> sharedCameraAcquisitionMode,
            ISharedDisposable<IGatanDirectDetectionCameraContext> sharedContext)
        {
        }

        /// <summary>
        /// Runs one acquisition on the calling thread. The acquisition mode and context are shared
        /// disposables: on failure both are force-disposed, otherwise they are just disposed.
        /// </summary>
        protected virtual RawImageResult AcquireImageSynchronous(IBioQuantumAcqParams acqParams)
        {
            RawImageResult result;
            SharedDisposable<ICapCameraAcquisitionMode> sharedCameraAcquisitionMode = null;
            SharedDisposable<IGatanDirectDetectionCameraContext> sharedContext = null;
            try
            {
                PrepareGenericAcquisitionSettings(acqParams);
                sharedCameraAcquisitionMode = new SharedDisposable<ICapCameraAcquisitionMode>(CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode()));
                sharedContext = new SharedDisposable<IGatanDirectDetectionCameraContext>(PrepareCameraContext(sharedCameraAcquisitionMode.Object, acqParams));

                //for offloading parameters must be revised before acquisition
                if (acqParams.FractionStorageParameters != null)
                {
                    // Offloading receives the mode and context after the context has been revised,
                    // and before acquisition.
                    PrepareOffloadingWithContext(acqParams, sharedCameraAcquisitionMode, sharedContext);
                }

                //Fractionation should not be combined with IntermediateImages (this will always result in acquisition failure with BIG error #239 "Could not communicate with camera")
                if (acqParams.Readout.IntermediateImages)
                {
                    Revisor.VerifyFractionationType(this, acqParams.FractionationType, CameraType.ToString());
                }

                result = AcquireImage(sharedCameraAcquisitionMode.Object, sharedContext.Object);
                // The dose is adjusted only after the image has been acquired, using the settings
                // in the context that was actually used.
                AdjustDose(result, sharedContext.Object);
            }
            catch (COMException exception)
            {
                sharedCameraAcquisitionMode?.ForceDispose();
                sharedContext?.ForceDispose();
                // A COM error that signals an active DigitalMicrograph view gets its own message.
                // Any other COM error is wrapped as AcquisitionException, with a default text when
                // it has none.
                ReThrowWhenDigitalMicrographActive(exception);
                var message = string.IsNullOrEmpty(exception.Message) ? "Error while acquiring CCD image. " : exception.Message;
                throw new AcquisitionException(message, exception);
            }
            catch
            {
                sharedCameraAcquisitionMode?.ForceDispose();
                sharedContext?.ForceDispose();
                throw;
            }
            finally
            {
                sharedCameraAcquisitionMode?.Dispose();
                sharedContext?.Dispose();
            }

            return result;
        }

        private void WaitOnPreviousAcquisition()
        {
            if (AcquisitionTask == null) { return; }

            try
            {
                // Waits up to 300 seconds. On a timeout the task is still dropped in finally, so
                // the wait is not repeated.
                var finishedInTime = AcquisitionTask.Wait(TimeSpan.FromSeconds(300));
                if (!finishedInTime)
                {
                    throw new AcquisitionException("Previous acquisition was not completed in time.");
                }
            }
            catch (AggregateException e)
            {
                // Unwraps the task's exception and keeps its original stack trace.
                ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
            }
            finally
            {
                // The task is cleared whatever the outcome, so each task is waited on and its
                // exception surfaced only once.
                if (AcquisitionTask.IsCompleted) { AcquisitionTask.Dispose(); }
                AcquisitionTask = null;
            }
        }

        private void WaitForExposureFinishedEvent(ICameraAcqParams acqParams)
        {
            // Allows exposure time plus 30 seconds. A timeout is not reported; the call just
            // returns.
            var secondsToWait = TimeSpan.FromSeconds(acqParams.Exposure.ExposureTime + 30.0);
            ExposureFinished.WaitOne(secondsToWait);
        }

        private static void AdjustDose(IRawImageResult result, IGatanDirectDetectionCameraContext context)
        {
            // No dose means nothing to adjust.
            if (result.Dose == null)
            {
                return;
            }

            //Any Summed or Saved image in counting mode needs to be multiplied by the UnbinningFactor (4) to retain the same amount of incident electrons.
            if (context.ElectronCounting && context.StoredSuperResolutionFactor > 1)
            {
                var unbinningFactor = context.StoredSuperResolutionFactor * context.StoredSuperResolutionFactor;
                result.Dose = result.Dose * unbinningFactor;
            }

            //Binning of image reduces the number of incoming electron per pixel.
            //Doses are supposed to be in e/A2 so taking into account the area of a pixel, it is clear that each pixel occupies Unbinning total pixels, so the number of electron fits in total number of pixels times bigger pixels, so the dose decreases as we bin more.
            result.Dose = result.Dose * context.PixelBinning.X * context.PixelBinning.Y;
        }

        private static void ReThrowWhenDigitalMicrographActive(Exception comException)
        {
            if (comException.Message.Contains("hr=0x8004ffff"))
            {
                throw new AcquisitionException("View in DigitalMicrograph is active", comException);
            }
        }

        private void ThrowWhenLastAcquisitionFailed()
        {
            // The stored failure is cleared before it is thrown, so it is reported only once.
            if (!LastAcquisitionFailed) { return; }

            var exception = LastAcquisitionException;
            LastAcquisitionFailed = false;
            LastAcquisitionException = null;
            throw exception;
        }

        private void OnExposureFinished()
        {
            Log.Developer2.Information("Received 'ExposureFinished' event");
            ExposureFinished.Set();
        }
    }
}
