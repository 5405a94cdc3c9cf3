/*
 * Gives beam stopper implementations a common base: derived classes supply State, IsAvailable,
 * Insert and Retract against a typed IOM beam stopper, and the explicit IBeamStopper members pass
 * each of them to COMUtils.Try. Each call gives COMUtils.Try BeamStopperException as the exception
 * type and a callback that overrides the COM message with the member's name.
 */
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.IOM4;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Base
{
    public abstract class BeamStopperBase<TIOMIBeamStopper> : DisposableObjectBase, IBeamStopper
        where TIOMIBeamStopper : class
    {
        #region Protected properties

        /// <summary>
        /// Derived classes implement these four members; callers reach them only through the
        /// explicit IBeamStopper members below.
        /// </summary>
        protected abstract BeamStopperState State { get; }
        protected abstract bool IsAvailable { get; }
        protected IPlatformAccess PlatformAccess { get; }
        protected abstract void Insert();
        protected abstract void Retract();
        protected IInstrument Instrument { get; }
        protected TIOMIBeamStopper IOMBeamStopper { get; }

        #endregion

        #region Constructors

        protected BeamStopperBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMIBeamStopper iomBeamStopper)
        : base(disposeStack)
        {
            // Each dependency goes through ThrowWhenNull before it is stored.
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMBeamStopper = iomBeamStopper.ThrowWhenNull(nameof(iomBeamStopper));
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The explicit members all follow one pattern, so a derived class never handles COM error
        /// translation itself.
        /// </summary>
        BeamStopperState IBeamStopper.State => COMUtils.Try(() => State, typeof(BeamStopperException), ex => ex.OverrideCOMMessage(nameof(State)));
        bool IBeamStopper.IsAvailable => COMUtils.Try(() => IsAvailable, typeof(BeamStopperException), ex => ex.OverrideCOMMessage(nameof(IsAvailable)));
        void IBeamStopper.Insert() => COMUtils.Try(Insert, typeof(BeamStopperException), ex => ex.OverrideCOMMessage(nameof(Insert)));
        void IBeamStopper.Retract() => COMUtils.Try(Retract, typeof(BeamStopperException), ex => ex.OverrideCOMMessage(nameof(Retract)));

        #endregion
    }
}
