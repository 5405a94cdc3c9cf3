/*
 * Supplies a preview context whose output is the acquisition mode's AcquisitionOutput and whose
 * camera name comes from the detector. The base receives releasePreviewContext: false for the
 * acquisition mode.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using Core.Shared.Utilities.Extensions;
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Interfaces;
   using TemApp.OneOmp.Interfaces.CameraCapabilities;
   using Rendario.Imaging.gen.Pipeline;

   public class CapCameraPreviewContext : CameraPreviewContextBase<ICapCameraAcquisitionMode>
   {
      protected IIomCameraDetector IomCameraDetector { get; }
      protected ICapCameraAcquisitionMode CameraAcquisitionMode => IOMCameraPreviewContext;

      protected override IPipelineSource PreviewOutput => CameraAcquisitionMode.AcquisitionOutput.Output;
      protected override string CameraName => IomCameraDetector.Name;

      public CapCameraPreviewContext( IIomCameraDetector iomCameraDetector, ICapCameraAcquisitionMode acquisitionMode )
         : base( acquisitionMode, releasePreviewContext: false )
      {
         // Rejects a null detector at construction, so CameraName can read it later without a
         // check.
         IomCameraDetector = iomCameraDetector.ThrowWhenNull( nameof( iomCameraDetector ) );
      }
   }
}
