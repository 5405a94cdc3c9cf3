/*
 * Adapts an IOM server task into ICameraTask on top of ServerTaskBase. Subclasses supply State,
 * Context and Stop. The explicit interface members call them through COMUtils.Try, passing
 * CameraDetectorException and an error-message override that names the member. Subclasses call
 * RaiseExposureFinished to notify ExposureFinished subscribers, whose handlers are posted at
 * normal priority to the platform event dispatcher instead of being invoked directly.
 */
namespace TemApp.OneOmp.Base
{
    #region

    using System;
    using Rendario.Imaging.gen.Pipeline;
    using Rendario.Imaging.Pipeline;
    using Core.Shared.Utilities.Dispatchers;
    using Core.Shared.Utilities.Interfaces.Dispose;
    using Core.Shared.Utilities.Interfaces.Dispatcher;
    using Core.Shared.Utilities.Extensions;
    using TemApp.OneOmp.Interfaces;
    using TemApp.OneOmp.IOM4;
    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Omp.Interface.Interface;

    #endregion

    public abstract class CameraTaskBase<TIOMICameraTask> : ServerTaskBase<TIOMICameraTask>,
        ICameraTask
        where TIOMICameraTask : class
    {
        private event Action ExposureFinished;

        /// <summary>
        /// releaseTask defaults to true and is passed unchanged to ServerTaskBase, together with
        /// the platform access and the IOM task.
        /// </summary>
        protected CameraTaskBase(IPlatformAccess platformAccess,
                                 TIOMICameraTask iomServerTask,
                                 bool releaseTask = true)
            : base(platformAccess, iomServerTask, releaseTask)
        {
        }

        protected void RaiseExposureFinished()
        {
            // The null-conditional invoke runs when the posted action executes, so it uses the
            // subscriber list as it is at that time, not at the moment of posting. With no
            // subscribers it does nothing.
            this.PlatformAccess.EventDispatcher.Post(() => this.ExposureFinished?.Invoke(),
                                                     DispatcherPriority.Normal);
        }

        #region ICameraTask Members

        event Action ICameraTask.ExposureFinished
        {
            add => this.ExposureFinished += value;
            remove => this.ExposureFinished -= value;
        }

        ServerTaskState ICameraTask.State => COMUtils.Try(() => this.State,
            typeof(CameraDetectorException),
            x => ErrorCodes.OverrideCOMMessage(x, nameof(this.State)));

        ICameraContext ICameraTask.Context
        {
            get => COMUtils.Try(() => this.Context,
                typeof(CameraDetectorException),
                x => ErrorCodes.OverrideCOMMessage(x, nameof(this.Context)));
            set => COMUtils.Try<ICameraContext>(() => this.Context = value,
                typeof(CameraDetectorException),
                x => ErrorCodes.OverrideCOMMessage(x, nameof(this.Context)));
        }

        void ICameraTask.Stop()
        {
            COMUtils.Try(this.Stop,
                typeof(CameraDetectorException),
                x => ErrorCodes.OverrideCOMMessage(x, nameof(this.Stop)));
        }
        #endregion

        protected abstract ServerTaskState State { get; }

        protected abstract ICameraContext Context { get; set; }

        protected abstract void Stop();
    }
}
