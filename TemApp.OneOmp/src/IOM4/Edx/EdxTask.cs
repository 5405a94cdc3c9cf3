/*
 * Wraps a server EDX task for OMP. Start, abort and the interface's stop all call the server
 * through the COM dispatcher, and abort and stop both issue the server's Stop. Waiting calls the
 * server's Wait directly, on the calling thread.
 */
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.Edx
{
    /// <summary>
    /// An EDX acquisition task of the server.
    /// </summary>
    public class EdxTask : ServerTaskBase<IomAcquisitionEdxRCW.IEdxTask2>, IEdxTask
    {
        public EdxTask(IPlatformAccess platformAccess, IomAcquisitionEdxRCW.IEdxTask2 iomTask, bool releaseTask = true)
            : base(platformAccess, iomTask, releaseTask)
        {
        }

        protected override void Start() => PlatformAccess.COMDispatcher.Invoke(() => IOMServerTask.Start());
        protected override void Abort() => PlatformAccess.COMDispatcher.Invoke(() => IOMServerTask.Stop());
        protected override void Wait() => IOMServerTask.Wait();
        protected virtual void Stop() => PlatformAccess.COMDispatcher.Invoke(() => IOMServerTask.Stop());

        void IEdxTask.Stop() => Stop();
    }
}
