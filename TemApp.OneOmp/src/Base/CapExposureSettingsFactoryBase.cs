/*
 * Implements ICapExposureSettingsFactory over an exposure-settings factory service. Derived
 * classes report which ExposureSettingsType values they support, create settings for a type and
 * hold the current settings. Only CreateExposureSettings goes through COMUtils.Try with
 * CameraDetectorException; the current settings and the support check are forwarded directly. The
 * time-based variant reuses the general factory method with ExposureSettingsType.TimeBased and
 * casts the result.
 */
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
  public abstract class CapExposureSettingsFactoryBase<TIOMIExposureSettingsFactory> : DisposableObjectBase, ICapExposureSettingsFactory
    where TIOMIExposureSettingsFactory : class
  {
    #region "Overrides capability service"

    /// <summary>
    /// Derived classes can set this, but the interface exposes only the getter.
    /// </summary>
    protected abstract ICapExposureSettings ExposureSettings { get; set; }

    protected abstract bool SupportsExposureSettings(ExposureSettingsType type);

    protected abstract ICapExposureSettings CreateExposureSettings(ExposureSettingsType type);

    #endregion

    #region "Access to capability service"

    protected IPlatformAccess PlatformAccess { get; }

    protected TIOMIExposureSettingsFactory IOMExposureSettingsFactory { get; }

    #endregion

    protected CapExposureSettingsFactoryBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, TIOMIExposureSettingsFactory iomExposureSettingsFactory)
      : base(disposeStack)
    {
      PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));

      IOMExposureSettingsFactory = iomExposureSettingsFactory.ThrowWhenNull(nameof(iomExposureSettingsFactory));
    }

    #region "ICapExposureSettingsFactory implementation"

    /// <summary>
    /// Forwarded straight to the derived property, without COMUtils.Try, so its exceptions reach
    /// the caller as they are.
    /// </summary>
    ICapExposureSettings ICapExposureSettingsFactory.ExposureSettings
    {
      get { return ExposureSettings; }
    }

    bool ICapExposureSettingsFactory.SupportsExposureSettings(ExposureSettingsType type)
    {
      return SupportsExposureSettings(type);
    }

    ICapExposureSettings ICapExposureSettingsFactory.CreateExposureSettings(ExposureSettingsType type)
    {
      return COMUtils.Try(() => CreateExposureSettings(type), typeof(CameraDetectorException));
    }

    /// <summary>
    /// Calls the derived method directly, without COMUtils.Try, and then casts the result. If the
    /// returned object does not implement ICapExposureSettingsTimeBased, the cast throws
    /// InvalidCastException; a null result is returned as null.
    /// </summary>
    ICapExposureSettingsTimeBased ICapExposureSettingsFactory.CreateExposureSettingsTimeBased()
    {
      return (ICapExposureSettingsTimeBased)CreateExposureSettings(ExposureSettingsType.TimeBased);
    }

    #endregion
  }
}
