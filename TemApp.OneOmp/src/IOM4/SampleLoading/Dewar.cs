/*
 * Wraps a level dewar for DewarBase, exposing its remaining time, refrigerant level and dewar id
 * on request and forwarding the device's refrigerant level change events. The constructor requires
 * the object to support the dewar event interface and subscribes at once, so the base class can
 * raise level changes from then on.
 */
using Rendario.Applications.Common.Omp.Interface;
using IomVacuumRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    public class Dewar : DewarBase<ILevelDewar>
    {
        public Dewar(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ILevelDewar iomLevelDewar) : base(disposeStack, platformAccess, instrument, iomLevelDewar)
        {
            var iomEvents = iomLevelDewar.As<IDewarEvents_Event>().ThrowWhenNull("IOMIDewarEvents");

            SubscribeToEvents(iomEvents);
        }

        protected override double RemainingTime
        {
            get {return  IOMLevelDewar.GetRemainingTime();}
        }

        protected override DewarId Type
        {
            get{return IOMLevelDewar.GetType().ToOmpDewarId();}
        }

        private void SubscribeToEvents(IDewarEvents_Event events)
        {
            // Subscribe and unsubscribe actions are pushed together onto the dispose stack, tying
            // the handler's removal to that stack.
            DisposeStack.Push(events.Associate(e => e.RefrigerantLevelChanged += OnRefrigerantLevelChanged,
                                               e => e.RefrigerantLevelChanged -= OnRefrigerantLevelChanged));
        }

        protected override double RefrigerantLevel
        {
            get {return IOMLevelDewar.GetRefrigerantLevel();}
        }
    

        private void OnRefrigerantLevelChanged(double value)
        {
            RaiseRefrigerantLevelChanged(value);
        }
    }
}
