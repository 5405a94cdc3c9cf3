/*
 * Wraps time-based exposure settings from COM. Exposure time passes straight through, the
 * supported range is converted to RangeData<double>, and the estimated frame time becomes a
 * nullable double.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Extensions;
   using TemApp.OneOmp.Interfaces.CameraCapabilities;
   using Rendario.Applications.Common.Omp.Interface;
   using Rendario.Applications.Common.Types;
   using Iom4AcquisitionRCW;

   using System;
   using Core.Shared.Utilities.Extensions;
   using TemApp.OneOmp.Interfaces;
   using static Rendario.Common.Metadata.MetadataQuantifiedConverters.FromComMetadata.RendarioComTypes;

   public class CapExposureSettingsTimeBased : CameraExposureSettingsBase<IExposureSettingsTimeBased>, ICapExposureSettingsTimeBased
   {
      public CapExposureSettingsTimeBased( IExposureSettingsTimeBased iomExposureSettings, bool releaseCOMInstance = true )
         : base( iomExposureSettings )
      {
      }

      protected override RangeData<double> SupportedExposureTimeRange => IOMCameraExposureSettings.SupportedExposureTimeRange.ToRangeData();
      protected override double ExposureTime { get => IOMCameraExposureSettings.ExposureTime; set => IOMCameraExposureSettings.ExposureTime = value; }
      protected virtual double? EstimatedFrameTime => IOMCameraExposureSettings.EstimatedFrameTime.ToNullableDouble();

      /// <summary>
      /// The interface always reports TimeBased for this class.
      /// </summary>
      ExposureSettingsType ICapExposureSettings.Type => ExposureSettingsType.TimeBased;
      /// <summary>
      /// The interface read wraps the virtual property in COMUtils.Try, passing
      /// CameraDetectorException's type, instead of reading the property directly.
      /// </summary>
      double? ICapExposureSettingsTimeBased.EstimatedFrameTime =>
         COMUtils.Try( () => EstimatedFrameTime, typeof( CameraDetectorException ) );
   }
}
