/*
 * Drives a dose-fraction preview over a COM object that must implement both IDoseFractionPreview
 * and IAcquisitionControl. The calls need an order. Start begins acquisition and keeps the
 * returned tracker. WaitForPreview waits on that tracker and then creates fresh preview settings.
 * ViewSingle shows one frame using those settings. Stop goes through the acquisition control.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using Core.Shared.Utilities.Extensions;
   using Core.Shared.Utilities.Interfaces;
   using Core.Shared.Utilities.Interfaces.Dispose;
   using Core.Shared.Utilities.Interfaces.Dispatcher;
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Interfaces;
   using TemApp.OneOmp.Interfaces.CameraCapabilities;
   using Rendario.Applications.Common.Omp.Interface;
   using Rendario.Applications.Common.Types;
   using Rendario.Common.gen;
   using Rendario.Imaging.gen.Pipeline;
   using Iom4AcquisitionRCW;

   public class CapDoseFractionPreview : CapDoseFractionPreviewBase<IDoseFractionPreview>
   {
      protected IAcquisitionControl IOMAcquisitionControl { get; }
      private IAcquisitionControlTracker IOMAcquisitionControlTracker { get; set; }
      private IDoseFractionPreviewTracker IOMDoseFractionPreviewTracker { get; set; }
      private IDoseFractionPreviewSettings IOMDoseFractionPreviewSettings { get; set; }
      private ICapDoseFractionPreviewSettings DoseFractionPreviewSettings { get; set; }

      public CapDoseFractionPreview( IDisposeStack disposeStack, IPlatformAccess platformAccess, IDoseFractionPreview iomDoseFractionPreview )
         : base( disposeStack, platformAccess, iomDoseFractionPreview )
      {
         // The control interface is resolved once here and checked with ThrowWhenNull at
         // construction.
         IOMAcquisitionControl = IOMDoseFractionPreview.As<IAcquisitionControl>().ThrowWhenNull( "IOMIAcquisitionControl" );
      }

      protected override void Start()
      {
         // The single object returned by Start is cast to both tracker interfaces. If Start has
         // not run, the preview tracker is still null and WaitForPreview fails on it.
         var iomAcquisitionControlTracker = IOMAcquisitionControl.Start();
         IOMAcquisitionControlTracker = iomAcquisitionControlTracker.As<IAcquisitionControlTracker>().ThrowWhenNull( "IOMIAcquisitionControlTracker" );
         IOMDoseFractionPreviewTracker = iomAcquisitionControlTracker.As<IDoseFractionPreviewTracker>().ThrowWhenNull( "IOMIDoseFractionPreviewTracker" );
      }

      protected override ICapDoseFractionPreviewSettings WaitForPreview()
      {
         IOMDoseFractionPreviewTracker.WaitForPreview();

         var iomDoseFractionPreview = IOMDoseFractionPreview;
         IPipelineSource pipelineSource;
         // Each call creates new preview settings and replaces the stored ones. ViewSingle then
         // uses these.
         IOMDoseFractionPreviewSettings = ( IDoseFractionPreviewSettings )iomDoseFractionPreview.CreatePreviewSettings( typeof( IDoseFractionPreviewSettings ).GUID );
         pipelineSource = IOMDoseFractionPreviewSettings.As<IPipelineSource>();

         // The returned wrapper shares this object's DisposeStack and PlatformAccess.
         return DoseFractionPreviewSettings = new CapDoseFractionPreviewSettings( DisposeStack, PlatformAccess, IOMDoseFractionPreviewSettings );
      }

      protected override void Stop() => IOMAcquisitionControl.Stop();
      /// <summary>
      /// Uses the settings from the most recent WaitForPreview, so that call must come first.
      /// </summary>
      protected override void ViewSingle( int frameNr ) => IOMDoseFractionPreview.ViewSingle( IOMDoseFractionPreviewSettings, frameNr );
   }
}
