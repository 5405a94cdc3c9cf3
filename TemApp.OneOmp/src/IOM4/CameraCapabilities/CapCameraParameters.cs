/*
 * Translates an ICameraParameters COM object into the camera parameter members of
 * CapCameraParametersBase. Binnings, fixed readout areas and correction modes are converted
 * between the OMP enums or resolutions and the integer or size values the COM object uses. The
 * supported lists are built through CacheProperty, while current values are read and written
 * directly on the COM object.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Extensions;
   using TemApp.OneOmp.Interfaces;
   using TemApp.OneOmp.IOM4.Extensions;
   using Rendario.Applications.Common.Omp.Interface;
   using Rendario.Applications.Common.Omp.Interface.Types;
   using Rendario.Applications.Common.Types;
   using Rendario.Common.gen;
   using Rendario.Imaging.gen.Pipeline;
   using Iom4AcquisitionRCW;

   using System;
   using System.Linq;
   using Core.Shared.Utilities.Interfaces;

   using Core.Shared.Utilities.Interfaces.Dispose;
   using Core.Shared.Utilities.Interfaces.Dispatcher;
   using static TemApp.OneOmp.Extensions.CameraCapabilitiesExtensions;
   using Core.Shared.Utilities.Extensions;

   public class CapCameraParameters : CapCameraParametersBase<ICameraParameters>
   {
      protected override IResolution[] SupportedBinnings =>
         CacheProperty( ( ) =>
         {
             var supportedBinnings = new System.Collections.Generic.List<IResolution>();
             // Indexes the COM collection by position up to Count and converts each entry with
             // ToResolution(true). An empty collection yields an empty array.
             for (int i=0; i < IOMCameraParameters.SupportedPixelBinningValues.Count; ++i)
             {
                 supportedBinnings.Add(IOMCameraParameters.SupportedPixelBinningValues[i].ToResolution(true));
             }
             return supportedBinnings.ToArray();
         }, nameof(SupportedBinnings));

      /// <summary>
      /// The setter converts the resolution to a disposable size wrapper and assigns its Object.
      /// The using block disposes the wrapper after the assignment.
      /// </summary>
      protected override IResolution PixelBinning { get => IOMCameraParameters.PixelBinning.ToResolution( true ); set { using( var iomSize = value.ToSize2DInt() ) IOMCameraParameters.PixelBinning = iomSize.Object; } }

      /// <summary>
      /// Tries every CameraReadoutArea value, converts it to the COM readout-area code, and keeps
      /// only those the COM object reports as supported, in enum order.
      /// </summary>
      protected override CameraReadoutArea[] SupportedFixedReadoutAreas =>
         CacheProperty( () => Enum.GetValues( typeof( CameraReadoutArea ) ).Cast<CameraReadoutArea>().Where( cameraReadoutArea => IOMCameraParameters.get_SupportsFixedReadoutArea( ( int )cameraReadoutArea.ToIomFixedReadoutArea() ) ).ToArray(), nameof( SupportedFixedReadoutAreas ) );
      /// <summary>
      /// The COM property holds an int, which is cast to FixedReadoutArea before converting. The
      /// setter applies the reverse conversion.
      /// </summary>
      protected override CameraReadoutArea FixedReadoutArea { get => ((FixedReadoutArea)IOMCameraParameters.ReadoutArea).ToOmpCameraReadoutArea(); set => IOMCameraParameters.ReadoutArea = (int)value.ToIomFixedReadoutArea(); }

      /// <summary>
      /// Uses the same filtering over every enum value as the readout areas, but with the
      /// correction mode code.
      /// </summary>
      protected override CorrectionMode[] SupportedCorrectionModes =>
         CacheProperty( () => Enum.GetValues( typeof( CorrectionMode ) ).Cast<CorrectionMode>().Where( correctionMode => IOMCameraParameters.get_SupportsCorrectionMode( ( int )correctionMode.ToIomCorrectionMode() ) ).ToArray(), nameof( SupportedCorrectionModes ) );
      protected override CorrectionMode CorrectionMode { get => ( ( ImageCorrectionMode )IOMCameraParameters.CorrectionMode ).ToOmpCorrectionMode(); set => IOMCameraParameters.CorrectionMode = ( int )value.ToIomImageCorrectionMode(); }

      public CapCameraParameters( IDisposeStack disposeStack, ICameraParameters iomCameraParameters )
         : base( disposeStack, iomCameraParameters )
      {
      }
   }
}
