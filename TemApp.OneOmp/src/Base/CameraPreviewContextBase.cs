/*
 * Subclasses supply CameraName and PreviewOutput from the wrapped device object, and the
 * ICameraPreviewContext members call them inside COMUtils.Try so device errors surface as
 * CameraDetectorException. Disposal releases the wrapped instance only when the constructor flag
 * allows it.
 */
namespace TemApp.OneOmp.Base
{
    #region

    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Omp.Interface.Interface;
    using Rendario.Imaging.gen.Pipeline;
    using Core.Shared.Utilities.Dispose;
    using Core.Shared.Utilities.Extensions;
    using TemApp.OneOmp.IOM4;

    #endregion

    /// <summary>
    /// Wraps a device preview context and turns its errors into CameraDetectorException.
    /// </summary>
    public abstract class CameraPreviewContextBase<TIOMICameraPreviewContext> : DisposableObjectBase,
        ICameraPreviewContext
        where TIOMICameraPreviewContext : class
    {
        protected TIOMICameraPreviewContext IOMCameraPreviewContext { get; }

        /// <summary>
        /// When false, Dispose leaves the wrapped object unreleased; the default is true.
        /// </summary>
        private bool ReleasePreviewContext { get; }

        protected CameraPreviewContextBase(TIOMICameraPreviewContext iomCameraPreviewContext, bool releasePreviewContext = true)
        {
            // A null context fails here, at construction, rather than on a later property read.
            IOMCameraPreviewContext = iomCameraPreviewContext.ThrowWhenNull(nameof(iomCameraPreviewContext));
            ReleasePreviewContext = releasePreviewContext;
        }

        protected override void Dispose(bool disposing)
        {
            // A repeated Dispose call returns here, so the wrapped instance is not released twice.
            if (IsDisposed) return;
            // On the finalizer path (disposing false), the wrapped instance is never released.
            if (disposing && ReleasePreviewContext)
            {
                IOMCameraPreviewContext.ReleaseCOMInstance();
            }
            base.Dispose(disposing);
        }

        #region ICameraPreviewContext Members

        object ICameraPreviewContext.IOMSource => this.IOMCameraPreviewContext;

        /// <summary>
        /// A failing read is rethrown with its message rewritten to name CameraName.
        /// </summary>
        string ICameraPreviewContext.CameraName => COMUtils.Try(() => this.CameraName,
            typeof(CameraDetectorException),
            x => ErrorCodes.OverrideCOMMessage(x, nameof(this.CameraName)));

        /// <summary>
        /// Here the original message is kept, because no override is given for PreviewOutput.
        /// </summary>
        IPipelineSource ICameraPreviewContext.PreviewOutput => COMUtils.Try(() => this.PreviewOutput, typeof(CameraDetectorException));
        #endregion

        protected abstract string CameraName { get; }

        protected abstract IPipelineSource PreviewOutput { get; }
    }
}
