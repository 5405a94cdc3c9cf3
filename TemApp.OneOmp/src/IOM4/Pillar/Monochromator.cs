/*
 * Wraps a monochromator device for the base class: its state is exposed after conversion by
 * ToOmpMonochromatorState, and each device StateChanged event is converted the same way and
 * re-raised through RaiseStateChanged. The subscription is made once in the constructor and pushed
 * onto DisposeStack together with its matching unsubscription.
 */
using Rendario.Applications.Common.Omp.Interface.Types;
using IomMonochromatorRCW;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using IMonochromator = IomMonochromatorRCW.IMonochromator;
namespace TemApp.OneOmp.IOM4.Pillar
{
    public class Monochromator : MonochromatorBase<IMonochromator>
    {
        public Monochromator(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IMonochromator iomMonochromator) :
            base(disposeStack, platformAccess, instrument, iomMonochromator)
        {
            // Before subscribing, the device is cast to its event interface with As and checked
            // with ThrowWhenNull.
            var eventObject = IOMMonochromator.As<IMonochromatorEvents_Event>().ThrowWhenNull("IOMIMonochromatorEvents");
            SubscribeToEvents(eventObject);
        }

        protected override MonochromatorState State => IOMMonochromator.State.ToOmpMonochromatorState();

        private void SubscribeToEvents(IMonochromatorEvents_Event events)
        {
            DisposeStack.Push(events.Associate(tg =>
            {
                tg.StateChanged += OnStateChanged;
            }, tg =>
            {
                tg.StateChanged -= OnStateChanged;
            }));
        }

        private void OnStateChanged(enMonochromatorState state)
        {
            RaiseStateChanged(state.ToOmpMonochromatorState());
        }
    }
}
