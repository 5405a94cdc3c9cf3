/*
 * Turns server EDX detector objects into OMP detectors, keeping one per detector name.
 * CreateDetector accepts only objects that implement IEdxDetector2 and logs and returns null for
 * anything else. It reuses a detector already registered under the same name. Otherwise it builds
 * a SuperX detector when the server object is an ISuperXDetector, or a plain EDX detector when it
 * is not, and registers the new detector through AddDetector.
 */
using Core.Shared.Utilities.Interfaces.Dispose;
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.Edx
{
    /// <summary>
    /// Creates the OMP detector for each EDX detector of the server.
    /// </summary>
    public class EdxDetectorFactory : DetectorFactoryBase<IEdxDetector>, Rendario.Applications.Common.Omp.Interface.Interface.IEdxDetectorFactory
    {
        public EdxDetectorFactory(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument)
            : base(disposeStack, platformAccess, instrument)
        {
        }

        protected override IEdxDetector CreateDetector(object iomDetector)
        {
            string name;
            switch (iomDetector)
            {
                case IomAcquisitionEdxRCW.IEdxDetector2 iomEdxDetector:
                    name = iomEdxDetector.Name;
                    break;
                default:
                    // Anything other than IEdxDetector2 is logged at developer level and yields
                    // null rather than an exception.
                    Log.Developer2.Information(nameof(CreateDetector), $"Ignored EDX detector: {iomDetector}");
                    return null;
            }

            var detector = GetDetector(name);
            if (detector != null)
                return detector;

            // The SuperX test must come first because any SuperX object that gets here has already
            // matched IEdxDetector2 in the switch. The cast in the other branch holds because the
            // switch only reaches this point for IEdxDetector2.
            detector = iomDetector is IomAcquisitionEdxRCW.ISuperXDetector iomSuperXDetector
                ? new SuperX.SuperXDetector(DisposeStack, PlatformAccess, Instrument, iomSuperXDetector)
                : new EdxDetector(DisposeStack, PlatformAccess, Instrument, (IomAcquisitionEdxRCW.IEdxDetector2)iomDetector);
            AddDetector(name, detector);
            return detector;
        }
    }
}
