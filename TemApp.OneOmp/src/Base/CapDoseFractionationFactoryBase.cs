/*
 * Implements ICapDoseFractionationFactory on top of a dose-fractionation service object. Derived
 * classes decide which fractionation types are supported, create settings from an
 * IFractionationType input and hold the current settings. Every interface member forwards to its
 * protected abstract counterpart through COMUtils.Try with CameraDetectorException. Platform
 * access and the service object are stored at construction, and disposal is tied to the dispose
 * stack through DisposableObjectBase.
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
  public abstract class CapDoseFractionationFactoryBase<TIOMIDoseFractionation> : DisposableObjectBase, ICapDoseFractionationFactory
    where TIOMIDoseFractionation : class
  {
    #region "Overrides capability service"

    /// <summary>
    /// Derived classes can set the current settings, but the interface exposes only the getter.
    /// </summary>
    protected abstract ICapFractionationSettings FractionationSettings { get; set; }

    protected abstract bool SupportsFractionationType(FractionationType type);

    protected abstract ICapFractionationSettings CreateFractionationSettings(IFractionationType input);

    #endregion

    #region "Access to capability service"

    protected IPlatformAccess PlatformAccess { get; }

    protected TIOMIDoseFractionation IOMDoseFractionation { get; }

    #endregion

    protected CapDoseFractionationFactoryBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, TIOMIDoseFractionation iomDoseFractionation)
      : base(disposeStack)
    {
      PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));

      IOMDoseFractionation = iomDoseFractionation.ThrowWhenNull(nameof(iomDoseFractionation));
    }

    #region "ICapDoseFractionationFactory implementation"

    ICapFractionationSettings ICapDoseFractionationFactory.FractionationSettings
    {
      get { return COMUtils.Try(() => FractionationSettings, typeof(CameraDetectorException)); }
    }

    bool ICapDoseFractionationFactory.SupportsFractionationType(FractionationType type)
    {
      return COMUtils.Try(() => SupportsFractionationType(type), typeof(CameraDetectorException));
    }

    /// <summary>
    /// The lambda captures input, so COMUtils.Try runs the derived factory call with the same
    /// argument the caller passed.
    /// </summary>
    ICapFractionationSettings ICapDoseFractionationFactory.CreateFractionationSettings(IFractionationType input)
    {
      return COMUtils.Try(() => CreateFractionationSettings(input), typeof(CameraDetectorException));
    }

    #endregion
  }
}
