/*
 * Binds the shared dose-fraction preview-settings base to the IOM4 IDoseFractionPreviewSettings
 * interface; the constructor forwards the dispose stack, platform access and COM object without
 * adding behaviour.
 */
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using IDoseFractionPreviewSettings = Iom4AcquisitionRCW.IDoseFractionPreviewSettings;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapDoseFractionPreviewSettings : CapDoseFractionPreviewSettingsBase<IDoseFractionPreviewSettings>
    {
        public CapDoseFractionPreviewSettings(IDisposeStack disposeStack, Interfaces.IPlatformAccess platformAccess,IDoseFractionPreviewSettings iomDoseFractionPreviewSettings) : base(disposeStack, platformAccess, iomDoseFractionPreviewSettings)
        {
        }
    }
}
