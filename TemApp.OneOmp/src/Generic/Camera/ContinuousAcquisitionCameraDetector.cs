/*
 * Runs continuous acquisition on a camera detector. One camera task and one camera context are
 * created lazily from a single acquisition mode object and reused across runs. A start checks the
 * task state, prepares settings and the context (the context step belongs to subclasses), connects
 * a pipeline buffer extractor to the context output, starts the task and returns the extractor's
 * buffer as a RawImage. A stop halts the task, releases the extractor and reports the Unknown
 * state. Parameter revision uses its own temporary mode and context.
 */
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Imaging;
using System;
using Rendario.Imaging.gen.Pipeline;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Generic.Camera
{
    public abstract class ContinuousAcquisitionCameraDetector<TIomCameraDetector, TCameraAcqParams, TCameraContext> : CameraDetectorBase<TIomCameraDetector, TCameraAcqParams, TCameraContext>, IContinuousAcquisition
        where TIomCameraDetector : class, IIomCameraDetector
        where TCameraAcqParams : class, ICameraAcqParams
        where TCameraContext : class, ICameraContext
    {
        /// <summary>
        /// Subclass hook that configures the cached context for a run. It is called before the
        /// extractor is connected and the task is started.
        /// </summary>
        protected abstract void PrepareContinuousAcquisitionCameraContext(TCameraAcqParams acqParams, TCameraContext cameraContext);

        protected abstract void ReviseParameters(TCameraAcqParams acqParameters, TCameraContext cameraContext);

        private IDisposable<ICameraTask> ContinuousAcquisitionTask { get; set; }
        private IDisposable<ICameraContext> ContinuousCameraContext { get; set; }
        /// <summary>
        /// Built once from a singleton mode object. Both the continuous task and the continuous
        /// context are created from it.
        /// </summary>
        private IDisposable<ICapCameraAcquisitionMode> ContinuousAcquisitionMode { get; } = NotCapAvailableCameraAcquisitionMode.Instance.ToDisposable();
        private PipelineBufferExtractor PipelineBufferExtractor { get; set; }

        protected ContinuousAcquisitionCameraDetector(IDisposeStack disposeStack, IInstrument instrument, TIomCameraDetector iomCameraDetector) : base(disposeStack, instrument, iomCameraDetector)
        {
        }

        /// <summary>
        /// Only on explicit disposal does this release the mode, then the task, then the context. A
        /// repeat call returns early through IsDisposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                ContinuousAcquisitionMode?.Dispose();
                ContinuousAcquisitionTask?.Dispose();
                ContinuousCameraContext?.Dispose();
            }
            
            base.Dispose(disposing);
        }

        protected virtual RawImage StartContinuousAcquisition(TCameraAcqParams acqParams, long integrationCount)
        {
            var cameraTask = GetContinuousAcquisitionCameraTask();
            // Only a Finished task may be started; a freshly created task reports Ready, the same state.
            if (cameraTask.Object.State != ServerTaskState.Finished)
            {
                throw new InvalidOperationException("Cannot start acquisition when another acquisition is active.");
            }

            return COMUtils.Try(() =>
            {
                // Acquiring is raised before the prerequisite check, so listeners see Acquiring
                // even when that check then fails.
                RaiseAcquisitionStateChanged(CameraAcquisitionState.Acquiring);
                CheckAcqParametersPrerequisites(acqParams);
                EnableCameraDetector();

                PrepareGenericAcquisitionSettings(acqParams);

                var contextDisposable = GetContinuousAcquisitionCameraContext();
                var context = (TCameraContext)contextDisposable.Object;
                PrepareContinuousAcquisitionCameraContext(acqParams, context);

                // CreateRawImage reads from this extractor, so it must be created and connected
                // before the task starts.
                CreatePipelineBufferExtractor(context);
                StartCameraTask(cameraTask.Object, context);

                return CreateRawImage();
            }, typeof (AcquisitionException));
        }

        protected virtual void StopContinuousAcquisition()
        {
            // If no task was ever created there is nothing to stop.
            if(ContinuousAcquisitionTask == null)
            {
                return;
            }

            Log.Developer2.Information(nameof(StopContinuousAcquisition), "CameraTask.State {0}", ContinuousAcquisitionTask.Object.State);
            // A task that is already Finished or Ready is left alone. A repeated stop does
            // nothing, and the extractor is not released on that path.
            if (ContinuousAcquisitionTask.Object.State == ServerTaskState.Finished ||
                ContinuousAcquisitionTask.Object.State == ServerTaskState.Ready)
            {
                return;
            }

            Log.Developer2.Information(nameof(StopContinuousAcquisition), "Stopping continuous acquisition task");

            // StopCameraTask is the main action. The trailing delegate disconnects and releases
            // the extractor and reports the Unknown state.
            COMUtils.Try(() =>
                    {
                        StopCameraTask(ContinuousAcquisitionTask.Object);
                    }, typeof (AcquisitionException), null, null, true, () =>
                    {
                        DestroyPipelineBufferExtractor();
                        RaiseAcquisitionStateChanged(CameraAcquisitionState.Unknown);
                    });
            Log.Developer2.Information(nameof(StopContinuousAcquisition), "Stopped continuous acquisition task");
        }

        /// <summary>
        /// Opens a fresh mode for the acquisition mode the parameters request, plus a context built
        /// from it, and disposes both afterwards. Revision never touches the cached continuous
        /// context.
        /// </summary>
        protected override void ReviseParameters(TCameraAcqParams acqParameters)
        {
            COMUtils.Try(() =>
                    {
                        using (var acquisitionMode = CreateCameraAcquisitionMode(acqParameters.GetCapAcquisitionMode()))
                        using (var context = CreateCameraContext(acquisitionMode.Object))
                        {
                            ReviseParameters(acqParameters, (TCameraContext) context.Object);
                        }
                    }, typeof (AcquisitionException));
        }

        protected virtual void CreatePipelineBufferExtractor(TCameraContext context)
        {
            // Every start creates a new extractor and assigns it to this field.
            PipelineBufferExtractor = new PipelineBufferExtractorClass();
            PipelineBufferExtractor.Input.Connect(context.Output);
        }

        protected virtual void DestroyPipelineBufferExtractor()
        {
            if (PipelineBufferExtractor == null)
            {
                return;
            }

            // The input is disconnected before the COM instance is released. The field is then
            // cleared, so a second call returns early.
            PipelineBufferExtractor.Input.Disconnect();
            PipelineBufferExtractor.ReleaseCOMInstance();
            PipelineBufferExtractor = null;
        }

        protected virtual void StartCameraTask(ICameraTask cameraTask, TCameraContext context)
        {
            cameraTask.Context = context;
            cameraTask.Start();
        }

        protected virtual void StopCameraTask(ICameraTask cameraTask)
        {
            cameraTask.Stop();
            cameraTask.Wait();
        }

        protected virtual RawImage CreateRawImage()
        {
            var iRawImage = PipelineBufferExtractor.GetImageBuffer();
            // The RawImage is built from the buffer before that buffer is disposed and its COM
            // instance released. The null check guards only the release.
            var rawImage = RawImage.FromIRawImage2(iRawImage);

            if (iRawImage != null)
            {
                iRawImage.Dispose();
                iRawImage.ReleaseCOMInstance();
            }

            return rawImage;
        }

        /// <summary>
        /// Created on first use from the continuous mode, and the same task is returned on later
        /// starts.
        /// </summary>
        protected virtual IDisposable<ICameraTask> GetContinuousAcquisitionCameraTask() => ContinuousAcquisitionTask ?? (ContinuousAcquisitionTask = CreateCameraTask(ContinuousAcquisitionMode.Object));

        /// <summary>
        /// Like the task, the context is created once and shared by every start until disposal.
        /// </summary>
        protected virtual IDisposable<ICameraContext> GetContinuousAcquisitionCameraContext() => ContinuousCameraContext ?? (ContinuousCameraContext = CreateCameraContext(ContinuousAcquisitionMode.Object));

        #region IContinuousAcquisition

        RawImage IContinuousAcquisition.StartContinuousAcquisition(ICameraAcqParams acqParams, long integrationCount)
        {
            // The cast throws InvalidCastException when acqParams is not a TCameraAcqParams.
            return StartContinuousAcquisition((TCameraAcqParams) acqParams, integrationCount);
        }

        void IContinuousAcquisition.StopContinuousAcquisition()
        {
            StopContinuousAcquisition();
        }

        #endregion
    }
}
