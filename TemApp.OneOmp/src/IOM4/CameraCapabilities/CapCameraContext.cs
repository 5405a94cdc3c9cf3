/*
 * Adapts a camera detector and an ICapCameraAcquisitionMode to the camera context members that
 * CameraContextBase expects. The non-generic class fixes the detector type to IIomCameraDetector.
 * The generic class routes the mode, correction, binning and fixed readout area through the
 * acquisition mode's CameraParameters. Readout limits and binning modes come from the detector,
 * and output comes from AcquisitionOutput. Exposure goes through a settings object that the
 * detector creates for the mode during construction.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using Core.Shared.Utilities.Dispose;
   using Core.Shared.Utilities.Extensions;
   using Core.Shared.Utilities.Interfaces;
   using Core.Shared.Utilities.Interfaces.Dispose;
   using Core.Shared.Utilities.Interfaces.Dispatcher;
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Interfaces;
   using TemApp.OneOmp.Interfaces.CameraCapabilities;
   using Rendario.Applications.Common.Omp.Interface;
   using Rendario.Applications.Common.Omp.Interface.Interface;
   using Rendario.Applications.Common.Omp.Interface.Types;
   using Rendario.Applications.Common.Types;
   using Rendario.Imaging.gen.Pipeline;
   using System.Drawing;

   using static TemApp.OneOmp.Extensions.CameraCapabilitiesExtensions;

   public class CapCameraContext : CapCameraContext<IIomCameraDetector>
   {
      public CapCameraContext( IPlatformAccess platformAccess, IIomCameraDetector iomCameraDetector, ICapCameraAcquisitionMode acquisitionMode )
         : base( platformAccess, iomCameraDetector, acquisitionMode )
      {
      }
   }

   public abstract class CapCameraContext<TIomCameraDetector> : CameraContextBase<TIomCameraDetector, ICapCameraAcquisitionMode>
      where TIomCameraDetector : class, IIomCameraDetector
   {
      protected ICapCameraAcquisitionMode CapCameraAcquisitionMode => IOMCameraContext;
      protected IDisposable<ICameraExposureSettings> DisposableCameraExposureSettings { get; set; }
      /// <summary>
      /// Reads Object of the wrapper set in the constructor, so the exposure members below need
      /// construction to have finished.
      /// </summary>
      protected ICameraExposureSettings CameraExposureSettings => DisposableCameraExposureSettings.Object;

      /// <summary>
      /// Assignments are ignored. The mode is always read from the wrapped acquisition mode and
      /// converted with ToCameraAcquisitionMode.
      /// </summary>
      protected override Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode AcquisitionMode { get => CapCameraAcquisitionMode.AcquisitionMode.ToCameraAcquisitionMode(); set { } }
      protected override CorrectionMode CorrectionMode { get => CapCameraAcquisitionMode.CameraParameters.CorrectionMode; set => CapCameraAcquisitionMode.CameraParameters.CorrectionMode = value; }
      protected override IResolution[] SupportedBinnings => CapCameraAcquisitionMode.CameraParameters.SupportedBinnings;
      protected override BinningMode[] SupportedBinningModes => IomCameraDetector.SupportedBinningModes;
      protected override IResolution PixelBinning { get => CapCameraAcquisitionMode.CameraParameters.PixelBinning; set => CapCameraAcquisitionMode.CameraParameters.PixelBinning = value; }
      protected override Rectangle MaximumReadOutArea => IomCameraDetector.MaximumReadOutArea;
      /// <summary>
      /// Kept on this context only. Unlike FixedReadoutArea, it is not forwarded to the camera
      /// parameters.
      /// </summary>
      protected override Rectangle ReadoutArea { get; set; }
      protected override CameraReadoutArea FixedReadoutArea { get => CapCameraAcquisitionMode.CameraParameters.FixedReadoutArea; set => CapCameraAcquisitionMode.CameraParameters.FixedReadoutArea = value; }
      protected override RangeData<double> ExposureTimeRange => CameraExposureSettings.SupportedExposureTimeRange;
      /// <summary>
      /// Exposure time goes to the detector-created settings, not to the acquisition mode's
      /// ExposureSettingsFactory.
      /// </summary>
      protected override double ExposureTime { get => CameraExposureSettings.ExposureTime; set => CameraExposureSettings.ExposureTime = value; }
      protected override IPipelineSource Output => CapCameraAcquisitionMode.AcquisitionOutput.Output;

      protected CapCameraContext( IPlatformAccess platformAccess, TIomCameraDetector iomCameraDetector, ICapCameraAcquisitionMode acquisitionMode )
         : base( platformAccess, iomCameraDetector, acquisitionMode, releaseIOMCameraContext: false )
      {
         // The exposure settings wrapper is pushed onto the base's DisposeStack, so its disposal
         // is left to that stack. DisposeStack is already usable here because the base constructor
         // has run.
         DisposableCameraExposureSettings = DisposeStack.Push( iomCameraDetector.CreateCameraExposureSettings( acquisitionMode ) );
      }

      /// <summary>
      /// Delegates to the acquisition mode's ParameterValidation. With CapCameraAcquisitionMode,
      /// this throws NotSupportedException when the mode lacks IParameterValidation.
      /// </summary>
      protected override bool Revise() => CapCameraAcquisitionMode.ParameterValidation.Revise();
   }
}
