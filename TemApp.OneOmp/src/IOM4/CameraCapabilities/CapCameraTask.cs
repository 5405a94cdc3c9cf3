/*
 * Runs an acquisition mode as a camera task. State and the Start, Abort, Stop and Wait commands
 * all forward to the mode's AcquisitionControl, and the base is given releaseTask: false.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Interfaces;
   using TemApp.OneOmp.Interfaces.CameraCapabilities;
   using Rendario.Applications.Common.Omp.Interface;
   using Rendario.Applications.Common.Omp.Interface.Interface;

   public class CapCameraTask : CameraTaskBase<ICapCameraAcquisitionMode>
   {
      protected ICapCameraAcquisitionMode AcquisitionMode => IOMServerTask;

      /// <summary>
      /// Stored only on this task; none of the commands here read it.
      /// </summary>
      protected override ICameraContext Context { get; set; }
      /// <summary>
      /// Read from the acquisition control on each access rather than tracked locally.
      /// </summary>
      protected override ServerTaskState State => AcquisitionMode.AcquisitionControl.State;

      public CapCameraTask( IPlatformAccess platformAccess, ICapCameraAcquisitionMode acquisitionMode )
         : base( platformAccess, acquisitionMode, releaseTask: false )
      {
      }

      protected override void Start() => AcquisitionMode.AcquisitionControl.Start();
      protected override void Abort() => AcquisitionMode.AcquisitionControl.Abort();
      protected override void Stop() => AcquisitionMode.AcquisitionControl.Stop();
      protected override void Wait() => AcquisitionMode.AcquisitionControl.Wait();
   }
}
