/*
 * Abstract base for one camera acquisition mode, bundling the capabilities that mode offers as
 * pairs of a Supports flag and a capability object that subclasses supply. The explicit interface
 * members forward each pair straight to those abstract members. The constructor stores the
 * platform access, camera name, mode value and hardware mode object, and Dispose can release that
 * hardware object as a COM instance.
 */
using Rendario.Applications.Common.Omp.Interface.Interface;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Models;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
  /// <summary>
  /// Groups the capabilities of one acquisition mode. Each Supports flag pairs with a capability
  /// property; callers check the flag before reading the property.
  /// </summary>
  public abstract class CapCameraAcquisitionModeBase : CacheableModel, ICapCameraAcquisitionMode
  {
    #region "Overrides capability service"

    /// <summary>
    /// Each Supports flag is paired with the capability property that follows it. The base never
    /// reads a flag itself, so the forwarding member for a capability calls the subclass getter
    /// even when its flag is false.
    /// </summary>
    protected abstract bool SupportsCameraParameters { get; }

    protected abstract ICapCameraParameters CameraParameters { get; }

    protected abstract bool SupportsParameterValidation { get; }

    protected abstract ICapParameterValidation ParameterValidation { get; }

    protected abstract bool SupportsExposureSettings { get; }

    protected abstract ICapExposureSettingsFactory ExposureSettingsFactory { get; }

    protected abstract bool SupportsElectronCounting { get; }

    protected abstract ICapElectronCounting ElectronCounting { get; }

    protected abstract bool SupportsDoseFractionPreview { get; }

    protected abstract ICapDoseFractionPreview DoseFractionPreview { get; }

    protected abstract bool SupportsDoseFractionRecording { get; }

    protected abstract ICapDoseFractionRecording DoseFractionRecording { get; }

    protected abstract bool SupportsDoseFractionation { get; }

    protected abstract ICapDoseFractionationFactory DoseFractionation { get; }

    protected abstract bool SupportsAcquisitionOutput { get; }

    protected abstract ICapAcquisitionOutput AcquisitionOutput { get; }

    protected abstract bool SupportsAcquisitionControl { get; }

    protected abstract ICapAcquisitionControl AcquisitionControl { get; }

    #endregion

    #region "Access to capability service"

    /// <summary>
    /// Set once in the constructor and never null, because a null argument throws there.
    /// </summary>
    protected IPlatformAccess PlatformAccess { get; }

    /// <summary>
    /// Typed as object, unlike the generic capability bases, so subclasses cast it to the interface
    /// they expect.
    /// </summary>
    protected object IOMAcquisitionMode { get; }

    /// <summary>
    /// Stored exactly as passed and not checked, so it can be null or empty.
    /// </summary>
    protected string CameraName { get; }

    protected CapAcquisitionMode AcquisitionMode { get; }

    #endregion

    /// <summary>
    /// When false, Dispose leaves the hardware mode object unreleased, and whoever else holds it
    /// stays responsible for it. It defaults to true in the constructor.
    /// </summary>
    private bool ReleaseAcquisitionMode { get; }

    /// <summary>
    /// Only platformAccess and iomAcquisitionMode are null-checked. They are checked in that order,
    /// so if both are null the error names platformAccess.
    /// </summary>
    protected CapCameraAcquisitionModeBase( IPlatformAccess platformAccess, string cameraName, CapAcquisitionMode acquisitionMode, object iomAcquisitionMode, bool releaseAcquisitionMode = true )
    {
      PlatformAccess = platformAccess.ThrowWhenNull( nameof( platformAccess ) );
      CameraName = cameraName;
      AcquisitionMode = acquisitionMode;
      IOMAcquisitionMode = iomAcquisitionMode.ThrowWhenNull( nameof( iomAcquisitionMode ) );
      ReleaseAcquisitionMode = releaseAcquisitionMode;
    }

    protected override void Dispose( bool disposing )
    {
      // A second Dispose returns here, so the COM instance is not released twice.
      if( IsDisposed ) return;
      // With disposing false, only base.Dispose runs and the COM instance is not touched. With
      // ReleaseAcquisitionMode false, the instance is also kept.
      if( disposing && ReleaseAcquisitionMode )
      {
        IOMAcquisitionMode.ReleaseCOMInstance();
      }
      // Runs on every path past the IsDisposed check, after any release, so base cleanup happens
      // whether or not the COM instance was released.
      base.Dispose( disposing );
    }

    #region "ICapCameraAcquisitionMode implementation"

    /// <summary>
    /// These members forward directly without COMUtils.Try; any hardware error handling lies with
    /// the capability objects they return.
    /// </summary>
    CapAcquisitionMode ICapCameraAcquisitionMode.AcquisitionMode => AcquisitionMode;

    bool ICapCameraAcquisitionMode.SupportsCameraParameters => SupportsCameraParameters;

    ICapCameraParameters ICapCameraAcquisitionMode.CameraParameters => CameraParameters;

    bool ICapCameraAcquisitionMode.SupportsParameterValidation => SupportsParameterValidation;

    ICapParameterValidation ICapCameraAcquisitionMode.ParameterValidation => ParameterValidation;

    bool ICapCameraAcquisitionMode.SupportsExposureSettings => SupportsExposureSettings;

    ICapExposureSettingsFactory ICapCameraAcquisitionMode.ExposureSettingsFactory => ExposureSettingsFactory;

    bool ICapCameraAcquisitionMode.SupportsElectronCounting => SupportsElectronCounting;

    ICapElectronCounting ICapCameraAcquisitionMode.ElectronCounting => ElectronCounting;

    bool ICapCameraAcquisitionMode.SupportsDoseFractionPreview => SupportsDoseFractionPreview;

    ICapDoseFractionPreview ICapCameraAcquisitionMode.DoseFractionPreview => DoseFractionPreview;

    bool ICapCameraAcquisitionMode.SupportsDoseFractionRecording => SupportsDoseFractionRecording;

    ICapDoseFractionRecording ICapCameraAcquisitionMode.DoseFractionRecording => DoseFractionRecording;

    bool ICapCameraAcquisitionMode.SupportsDoseFractionation => SupportsDoseFractionation;

    ICapDoseFractionationFactory ICapCameraAcquisitionMode.DoseFractionation => DoseFractionation;

    bool ICapCameraAcquisitionMode.SupportsAcquisitionOutput => SupportsAcquisitionOutput;

    ICapAcquisitionOutput ICapCameraAcquisitionMode.AcquisitionOutput => AcquisitionOutput;

    bool ICapCameraAcquisitionMode.SupportsAcquisitionControl => SupportsAcquisitionControl;

    ICapAcquisitionControl ICapCameraAcquisitionMode.AcquisitionControl => AcquisitionControl;

    #endregion
  }
}
