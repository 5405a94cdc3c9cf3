/*
 * Exposes an IOM monochromator through the common monochromator base. The current state is read
 * from the COM object and converted on each access. State changes the COM object pushes are
 * converted and raised again as state-changed notifications. The constructor gets the event
 * interface from the same COM object, subscribes at once and hands the subscription to the shared
 * dispose stack.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using IomMonochromatorRCW;

using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Logging;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <summary>
    /// Monochromator implementation using IOM
    /// </summary>
    public class Monochromator2 : MonochromatorBase<IMonochromator2>
    {
        #region Overrides of MonochromatorBase<IMonochromator2>

        /// <inheritdoc />
        protected override MonochromatorState State => IOMMonochromator.State.ToOmpMonochromatorState();

        #endregion

        /// <inheritdoc />
        public Monochromator2(IDisposeStack disposeStack,
                              IPlatformAccess platformAccess,
                              IInstrument instrument,
                              IMonochromator2 iomMonochromator)
            : base(disposeStack, platformAccess, instrument, iomMonochromator)
        {
            // The COM object must also expose the event interface; if the cast yields null,
            // construction throws rather than running without state notifications.
            var events = GenericsUtils.ThrowWhenNull<IMonochromatorEvents_Event>(
                COMUtils.As<IMonochromatorEvents_Event>(IOMMonochromator),
                "IOMIMonochromatorEvents");

            SubscribeToEvents(events);
        }

        /// <summary>
        /// Subscribe to IOM monochromator events
        /// </summary>
        /// <param name="events">Monochromator events</param>
        private void SubscribeToEvents(IMonochromatorEvents_Event events)
        {
            // Associate returns a disposable for the handler subscription; pushing it onto the
            // dispose stack ties its release to that stack.
            var eventsDisposable = events.Associate(OnStateChanged);
            DisposeStack.Push(eventsDisposable);
        }

        private void OnStateChanged(enMonochromatorState state)
        {
            this.RaiseStateChanged(state.ToOmpMonochromatorState());
        }
    }
}
