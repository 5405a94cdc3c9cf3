/*
 * Exposes the optional capabilities of a camera acquisition mode object held in
 * IOMAcquisitionMode, with one Supports flag and one property per capability. Each flag is a type
 * check on whether that object also implements the matching capability interface. Each property
 * checks its flag first and throws NotSupportedException when it is false, with a message naming
 * the feature, the camera and the mode. When the capability is supported, the property casts the
 * object with As<T>() and wraps it in the matching Cap class through CacheProperty, under the
 * property's own name.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Interfaces;
   using TemApp.OneOmp.Interfaces.CameraCapabilities;
   using Iom4AcquisitionRCW;
   using Core.Shared.Utilities.Extensions;
   using System;

   using static TemApp.OneOmp.Extensions.CameraCapabilitiesExtensions;

   public class CapCameraAcquisitionMode : CapCameraAcquisitionModeBase
   {
      /// <summary>
      /// The type test runs on every read, so it follows the wrapped object's runtime type; the
      /// getter below relies on it before casting with As&lt;T&gt;().
      /// </summary>
      protected override bool SupportsCameraParameters => IOMAcquisitionMode is ICameraParameters;
      protected override ICapCameraParameters CameraParameters
      {
         get
         {
            if( !SupportsCameraParameters )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( CameraParameters ) ) );
            // The lambda runs only if CacheProperty invokes it. The wrapper gets this mode's
            // DisposeStack, so it registers on the same stack as this mode.
            return CacheProperty( () => new CapCameraParameters( DisposeStack, IOMAcquisitionMode.As<ICameraParameters>() ), nameof( CameraParameters ) );
         }
      }

      protected override bool SupportsParameterValidation => IOMAcquisitionMode is IParameterValidation;
      protected override ICapParameterValidation ParameterValidation
      {
         get
         {
            if( !SupportsParameterValidation )
                throw new NotSupportedException( GetNotSupportedMessage( nameof( ParameterValidation ) ) );
            // Unlike the camera parameters, the validation wrapper receives only the cast object
            // and no DisposeStack.
            return CacheProperty( ( ) => new CapParameterValidation( IOMAcquisitionMode.As<IParameterValidation>() ), nameof( ParameterValidation ) );
         }
      }

      protected override bool SupportsExposureSettings => IOMAcquisitionMode is IExposureSettings;
      protected override ICapExposureSettingsFactory ExposureSettingsFactory
      {
         get
         {
            if( !SupportsExposureSettings )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( ExposureSettingsFactory ) ) );
            // The exposure settings factory also receives PlatformAccess, as do the dose-fraction
            // preview and fractionation factory wrappers; the electron counting, recording, output
            // and control wrappers receive only the cast object.
            return CacheProperty( () => new CapExposureSettingsFactory( DisposeStack, PlatformAccess, IOMAcquisitionMode.As<IExposureSettings>() ), nameof( ExposureSettingsFactory ) );
         }
      }

      protected override bool SupportsElectronCounting => IOMAcquisitionMode is IElectronCounting;
      protected override ICapElectronCounting ElectronCounting
      {
         get
         {
            if( !SupportsElectronCounting )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( ElectronCounting ) ) );
            return CacheProperty( () => new CapElectronCounting( IOMAcquisitionMode.As<IElectronCounting>() ), nameof( ElectronCounting ) );
         }
      }

      protected override bool SupportsDoseFractionPreview => IOMAcquisitionMode is IDoseFractionPreview;
      protected override ICapDoseFractionPreview DoseFractionPreview
      {
         get
         {
            if( !SupportsDoseFractionPreview )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( DoseFractionPreview ) ) );
            return CacheProperty( () => new CapDoseFractionPreview( DisposeStack, PlatformAccess, IOMAcquisitionMode.As<IDoseFractionPreview>() ), nameof( DoseFractionPreview ) );
         }
      }

      protected override bool SupportsDoseFractionRecording => IOMAcquisitionMode is IDoseFractionRecording;
      protected override ICapDoseFractionRecording DoseFractionRecording
      {
         get
         {
            if( !SupportsDoseFractionRecording )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( DoseFractionRecording ) ) );
            return CacheProperty( () => new CapDoseFractionRecording( IOMAcquisitionMode.As<IDoseFractionRecording>() ), nameof( DoseFractionRecording ) );
         }
      }

      protected override bool SupportsDoseFractionation => IOMAcquisitionMode is IDoseFractionation;
      protected override ICapDoseFractionationFactory DoseFractionation
      {
         get
         {
            if( !SupportsDoseFractionation )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( DoseFractionation ) ) );
            // Same pattern: the capability is checked, cast and wrapped, with the shared stack and
            // platform access passed along.
            return CacheProperty( () => new CapDoseFractionationFactory( DisposeStack, PlatformAccess, IOMAcquisitionMode.As<IDoseFractionation>() ), nameof( DoseFractionation ) );
         }
      }

      protected override bool SupportsAcquisitionOutput => IOMAcquisitionMode is IAcquisitionOutput;
      protected override ICapAcquisitionOutput AcquisitionOutput
      {
         get
         {
            if( !SupportsAcquisitionOutput )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( AcquisitionOutput ) ) );
            return CacheProperty( () => new CapAcquisitionOutput( IOMAcquisitionMode.As<IAcquisitionOutput>() ), nameof( AcquisitionOutput ) );
         }
      }

      protected override bool SupportsAcquisitionControl => IOMAcquisitionMode is IAcquisitionControl;
      protected override ICapAcquisitionControl AcquisitionControl
      {
         get
         {
            if( !SupportsAcquisitionControl )
               throw new NotSupportedException( GetNotSupportedMessage( nameof( AcquisitionControl ) ) );
            // AcquisitionControl backs task state and commands elsewhere in this code, so a mode
            // without IAcquisitionControl throws here.
            return CacheProperty( () => new CapAcquisitionControl( IOMAcquisitionMode.As<IAcquisitionControl>() ), nameof( AcquisitionControl ) );
         }
      }

      /// <summary>
      /// releaseAcquisitionMode defaults to true. All arguments are passed unchanged to the base.
      /// </summary>
      public CapCameraAcquisitionMode( IPlatformAccess platformAccess, string cameraName, CapAcquisitionMode capAcquisitionMode, object iomAcquisitionMode, bool releaseAcquisitionMode = true )
         : base( platformAccess, cameraName, capAcquisitionMode, iomAcquisitionMode, releaseAcquisitionMode )
      {
      }

      /// <summary>
      /// Example: for feature "ElectronCounting", camera "A" and mode M, the message is
      /// "ElectronCounting is not supported for A in M mode".
      /// </summary>
      private string GetNotSupportedMessage( string feature ) => $"{feature} is not supported for {CameraName} in {AcquisitionMode} mode";
   }
}
