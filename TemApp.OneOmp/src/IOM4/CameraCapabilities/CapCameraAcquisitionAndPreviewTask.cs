/*
 * A camera task for dose-fraction preview in which start, waiting for the preview and viewing a
 * single frame all go through the acquisition mode's DoseFractionPreview. The explicit
 * ICameraAcquisitionAndPreviewTask members forward to protected virtual members, so subclasses can
 * override the behaviour behind the interface.
 */
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Rendario.Applications.Common.Omp.Interface.Interface;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapCameraAcquisitionAndPreviewTask : CapCameraTask, ICameraAcquisitionAndPreviewTask
    {
        /// <summary>
        /// The preview context is only stored here; this class neither creates nor disposes it.
        /// </summary>
        protected virtual IDisposable<ICameraPreviewContext> PreviewContext { get; set; }

        public CapCameraAcquisitionAndPreviewTask(IPlatformAccess platformAccess, ICapCameraAcquisitionMode acquisitionMode) : base(platformAccess, acquisitionMode)
        {
        }

        /// <summary>The preview starts the acquisition, so it holds the trackers WaitForPreview and ViewSingle use.</summary>
        protected override void Start() => AcquisitionMode.DoseFractionPreview.Start();

        protected virtual void WaitForPreview() => AcquisitionMode.DoseFractionPreview.WaitForPreview();

        /// <summary>
        /// The frame number is passed to the preview unchanged, with no range check here.
        /// </summary>
        protected virtual void ViewSingle(int frameNo) => AcquisitionMode.DoseFractionPreview.ViewSingle(frameNo);

        #region ICameraAcquisitionAndPreviewTask

        /// <summary>
        /// The interface getter and setter read and write the virtual property, so an override of
        /// PreviewContext also applies through the interface.
        /// </summary>
        IDisposable<ICameraPreviewContext> ICameraAcquisitionAndPreviewTask.PreviewContext
        {
            get => PreviewContext;
            set => PreviewContext = value;
        }

        void ICameraAcquisitionAndPreviewTask.WaitForPreview() => WaitForPreview();

        void ICameraAcquisitionAndPreviewTask.ViewSingle(int frameNo) => ViewSingle(frameNo);

        #endregion ICameraAcquisitionAndPreviewTask
    }
}
