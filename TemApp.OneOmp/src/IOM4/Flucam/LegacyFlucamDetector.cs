using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces.Dispose;
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.IOM4.Flucam
{
    /// <summary>
    /// The Flucam as the legacy camera list of the server offers it (by name only).
    /// </summary>
    public class LegacyFlucamDetector : DisposableObjectBase, IFluCam
    {
        protected IomLegacyRCW.ICameraDetector IOMCameraDetector { get; }

        public LegacyFlucamDetector(IomLegacyRCW.ICameraDetector iomCameraDetector, IDisposeStack disposeStack)
            : base(disposeStack)
        {
            IOMCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));
        }

        public string Name => IOMCameraDetector.Name;
    }
}
