/*
 * Adds platform EDX detector contexts to an acquisition-layer context collection by unwrapping
 * each one to its underlying acquisition context.
 */
using Rendario.Applications.Common.Omp.Interface;
using IomAcquisitionEdxRCW;
using TemApp.OneOmp.Base;
using Core.Shared.Utilities.Interfaces;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
namespace TemApp.OneOmp.IOM4.Edx
{
    public class EdxDetectorContexts : EdxDetectorContextsBase<IEdxDetectorContextCollection>
    {
        public EdxDetectorContexts(IDisposeStack disposeStack, IEdxDetectorContextCollection iomEdxDetectorContextCollection) : base(disposeStack, iomEdxDetectorContextCollection)
        {
        }

        protected override void Add(Rendario.Applications.Common.Omp.Interface.IEdxDetectorContext edxDetectorContext)
        {
            // The explicit cast throws InvalidCastException when IOMSource holds anything other
            // than an acquisition IEdxDetectorContext.
            IOMEdxDetectorContexts.Add((IomAcquisitionEdxRCW.IEdxDetectorContext)edxDetectorContext.IOMSource);
        }
    }
}
