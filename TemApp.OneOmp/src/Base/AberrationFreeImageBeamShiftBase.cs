/*
 * Adapts an aberration-free image beam shift implementation to the IAberrationFreeImageBeamShift
 * interface. Subclasses supply the enabled, calibrated and allowed state plus Enable and Disable.
 * The explicit interface members route each call through COMUtils.Try, passing OmpException as the
 * catch type and a message built from the member name. Enabled-state changes reach interface
 * subscribers through RaiseIsEnabledChanged, which posts the notification to the platform event
 * dispatcher instead of calling handlers directly.
 */
using System;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Models;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4;

namespace TemApp.OneOmp.Base
{
    public abstract class AberrationFreeImageBeamShiftBase<TIOMIOptics> : CacheableModel, IAberrationFreeImageBeamShift where TIOMIOptics : class
    {
        /// <summary>
        /// The interface event only forwards add and remove to the private IsEnabledChanged event,
        /// so both routes share one handler list.
        /// </summary>
        event EventHandler<Rendario.EventArgs<bool>> IAberrationFreeImageBeamShift.IsEnabledChanged {
            add {
                this.IsEnabledChanged += value;
            }
            remove {
                this.IsEnabledChanged -= value;
            }
        }


        protected ILogMessage Log { get; }

        protected IPlatformAccess PlatformAccess { get; }

        protected IInstrument Instrument { get;}

        protected TIOMIOptics IOMOptics { get; }

        protected abstract bool IsEnabled { get; }

        protected abstract bool IsCalibrated { get; }

        protected abstract bool IsAllowed { get; }

        protected abstract void Enable();

        protected abstract void Disable();

        private event EventHandler<Rendario.EventArgs<bool>> IsEnabledChanged;


        /// <summary>
        /// The three collaborators are null-checked here, while disposeStack goes straight to the
        /// base class without a check.
        /// </summary>
        protected AberrationFreeImageBeamShiftBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMIOptics iomOptics): base(disposeStack)
        {
            this.PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            this.Instrument = instrument.ThrowWhenNull(nameof(instrument));
            this.IOMOptics = iomOptics.ThrowWhenNull(nameof(iomOptics));

            // GetType returns the runtime subclass, so log entries carry the concrete type rather
            // than this abstract base.
            this.Log = new LogMessage(Constants.LogOriginator, this.GetType());
        }

        protected void RaiseIsEnabledChanged(bool value)
        {
            // The handler list is read when the posted action runs, not when it is posted, so a
            // handler subscribed in between still receives the value; handlers run later on the
            // dispatcher, not on the caller's thread.
            PlatformAccess.EventDispatcher.Post(() => this.IsEnabledChanged?.Invoke(this, new Rendario.EventArgs<bool>(value)), Core.Shared.Utilities.Interfaces.Dispatcher.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Each interface member forwards to its protected counterpart, and nameof supplies the
        /// member name that OverrideCOMMessage puts into the message of a caught OmpException.
        /// </summary>
        bool IAberrationFreeImageBeamShift.IsEnabled => COMUtils.Try(() => this.IsEnabled, exCatchType: typeof(OmpException),
            exCatchMessageGenerator: x => ErrorCodes.OverrideCOMMessage(x, nameof(IsEnabled)));

        bool IAberrationFreeImageBeamShift.IsCalibrated => COMUtils.Try(() => this.IsCalibrated, exCatchType: typeof(OmpException),
            exCatchMessageGenerator: x => ErrorCodes.OverrideCOMMessage(x, nameof(IsCalibrated)));

        bool IAberrationFreeImageBeamShift.IsAllowed => COMUtils.Try(() => this.IsAllowed, exCatchType: typeof(OmpException),
            exCatchMessageGenerator: x => ErrorCodes.OverrideCOMMessage(x, nameof(IsAllowed)));

        void IAberrationFreeImageBeamShift.Enable() =>
            COMUtils.Try(() => this.Enable(), exCatchType: typeof(OmpException),
                exCatchMessageGenerator: x => ErrorCodes.OverrideCOMMessage(x, nameof(Enable)));

        void IAberrationFreeImageBeamShift.Disable() =>
            COMUtils.Try(() => this.Disable(), exCatchType: typeof(OmpException),
                exCatchMessageGenerator: x => ErrorCodes.OverrideCOMMessage(x, nameof(Disable)));
    }
}
