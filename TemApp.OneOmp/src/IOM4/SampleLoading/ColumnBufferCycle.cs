/*
 * Adapts the buffer cycle of an IVacuum2 vacuum object to the shared ColumnBufferCycleBase,
 * reading its state and starting a run through the IBufferCycle interface.
 */
using IomVacuumRCW;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    public class ColumnBufferCycle : ColumnBufferCycleBase<IVacuum2>
    {
        public ColumnBufferCycle(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IVacuum2 iomVacuum) : base(disposeStack, platformAccess, instrument, iomVacuum) {}

        protected override BufferCycleState BufferCycleState
        {
            // BufferCycle is cast to IBufferCycle on every access, and its state is converted to
            // the OMP BufferCycleState.
            get { return ((IBufferCycle)IOMVacuum.BufferCycle).State.ToOmpBufferCycleState();}
        }

        protected override void StartBufferCycle()
        {
            ((IBufferCycle)IOMVacuum.BufferCycle).Run();
        }
    }
}
