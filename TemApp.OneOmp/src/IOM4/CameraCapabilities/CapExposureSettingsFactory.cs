/*
 * Creates exposure settings through the IOM4 exposure-settings factory and keeps at most one live
 * wrapper. Each creation disposes the previous wrapper before making a new one, and the dispose
 * stack disposes the last wrapper when it unwinds. The COM create call runs through the platform's
 * COM dispatcher.
 */
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Dispose;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using IExposureSettings = Iom4AcquisitionRCW.IExposureSettings;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapExposureSettingsFactory : CapExposureSettingsFactoryBase<IExposureSettings>
    {
        protected override ICapExposureSettings ExposureSettings { get; set; }

        public CapExposureSettingsFactory(Core.Shared.Utilities.Interfaces.Dispose.IDisposeStack disposeStack, Interfaces.IPlatformAccess platformAccess, IExposureSettings iomExposureSettings) :
            base(disposeStack, platformAccess, iomExposureSettings)
        {
            // The lambda reads ExposureSettings when it runs, so it disposes whichever wrapper is
            // current at that time, or nothing if none was created.
            DisposeStack.Push(new DisposableAction(() => DisposeUtils.TryDispose(ExposureSettings)));
        }

        protected override bool SupportsExposureSettings(ExposureSettingsType type) => IOMExposureSettingsFactory.SupportsExposureSetting[type.ToIomInterfaceId()];

        protected override ICapExposureSettings CreateExposureSettings(ExposureSettingsType type)
        {
            // The previous wrapper is disposed first, so any caller still holding it is left with
            // a disposed object.
            DisposeUtils.TryDispose(ExposureSettings);

            // The COM create call is marshalled through the COM dispatcher at Normal priority.
            var iomExposureSettings = PlatformAccess.COMDispatcher.Invoke(() => IOMExposureSettingsFactory.CreateExposureSettings(type.ToIomInterfaceId()), DispatcherPriority.Normal);
            return ExposureSettings = type.ToCapExposureSettings(iomExposureSettings);
        }
    }
}
