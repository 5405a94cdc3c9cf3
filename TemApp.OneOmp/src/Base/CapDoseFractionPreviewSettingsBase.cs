/*
 * Holds the platform access and a dose-fraction preview settings service for derived classes, both
 * passed through ThrowWhenNull at construction. The object's disposal is tied to the given dispose
 * stack through DisposableObjectBase.
 */
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
  public abstract class CapDoseFractionPreviewSettingsBase<TIOMIDoseFractionPreviewSettings> : DisposableObjectBase, ICapDoseFractionPreviewSettings
    where TIOMIDoseFractionPreviewSettings : class
  {
    #region "Access to capability service"

    protected IPlatformAccess PlatformAccess { get; }

    protected TIOMIDoseFractionPreviewSettings IOMDoseFractionPreviewSettings { get; }

    #endregion

    /// <summary>
    /// Platform access is checked and stored before the service object, so a null platformAccess is
    /// checked ahead of the service argument.
    /// </summary>
    protected CapDoseFractionPreviewSettingsBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, TIOMIDoseFractionPreviewSettings iomDoseFractionPreviewSettings)
      : base(disposeStack)
    {
      PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));

      IOMDoseFractionPreviewSettings = iomDoseFractionPreviewSettings.ThrowWhenNull(nameof(iomDoseFractionPreviewSettings));
    }
  }
}
