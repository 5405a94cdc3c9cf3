using Core.Shared.Utilities.Interfaces.Dispose;
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.IOM4.Edx;

namespace TemApp.OneOmp.IOM4.SuperX
{
    /// <summary>
    /// A context of a Super-X detector: an EDX detector context (bin count, dispersion, shaping time, offset).
    /// </summary>
    public class SuperXDetectorContext : EdxDetectorContext, ISuperXDetectorContext
    {
        public SuperXDetectorContext(IomAcquisitionEdxRCW.IEdxDetectorContext iomDetectorContext, bool releaseContext = true) : base(iomDetectorContext, releaseContext)
        {
        }
    }

    /// <summary>
    /// The shutter of a Super-X detector, kept with the server's shutter object.
    /// </summary>
    public class SuperXShutter : IomModelBase<object>, ISuperXShutter
    {
        public SuperXShutter(IDisposeStack disposeStack, IInstrument instrument, object iomShutter) : base(disposeStack, null, instrument, iomShutter)
        {
        }
    }
}
