/*
 * Adapts a wrapped piezo stage object of type TIOMIPiezoStage to the IPiezoStage interface. Each
 * explicit IPiezoStage member forwards to a matching protected abstract member that a subclass
 * implements. The call runs inside COMUtils.Try, which is given PiezoStageException's type and a
 * callback passing the member's name to ErrorCodes.OverrideCOMMessage. The constructor stores the
 * platform access, the instrument and the stage object for subclasses, and hands the dispose stack
 * to DisposableObjectBase.
 */
using Rendario.SharedObjects;

namespace TemApp.OneOmp.Base
{
    using Core.Shared.Utilities.Extensions;
    using Rendario.Applications.Common.Omp.Interface;
    using IOM4;
    using Core.Shared.Utilities.Dispose;
    using Interfaces;
    using Core.Shared.Utilities.Interfaces;
    using Core.Shared.Utilities.Interfaces.Dispose;

    /// <summary>
    /// The class constraint limits TIOMIPiezoStage to reference types. Subclasses supply the
    /// device-specific behaviour; this base adds only the uniform wrapping around each call.
    /// </summary>
    public abstract class PiezoStageBase<TIOMIPiezoStage> : DisposableObjectBase, IPiezoStage
        where TIOMIPiezoStage : class
    {
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected TIOMIPiezoStage IOMPiezoStage { get; }

        protected PiezoStageBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMIPiezoStage iomPiezoStage) : base(disposeStack)
        {
            // Each argument goes through ThrowWhenNull with its own parameter name before it is
            // stored, so the three properties are set once here and are read-only afterwards.
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMPiezoStage = iomPiezoStage.ThrowWhenNull(nameof(iomPiezoStage));
        }

        // Properties

        StagePosition IPiezoStage.Position => COMUtils.Try(() => Position, typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(Position)));

        /// <summary>
        /// Property getters use a lambda because the abstract property is read inside the delegate
        /// given to COMUtils.Try.
        /// </summary>
        StageVelocity IPiezoStage.JogVelocity => COMUtils.Try(() => JogVelocity, typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(JogVelocity)));

        bool IPiezoStage.IsEnabled => COMUtils.Try(() => IsEnabled, typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(IsEnabled)));

        /// <summary>
        /// These members are protected, so outside callers reach them only through the wrapped
        /// IPiezoStage members above.
        /// </summary>
        protected abstract bool IsEnabled { get; }

        protected abstract StagePosition Position { get; }

        protected abstract StageVelocity JogVelocity { get; }

        // Methods

        void IPiezoStage.Enable() => COMUtils.Try(Enable, typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(Enable)));

        /// <summary>
        /// Enable and Disable take no arguments, so they are passed as method groups instead of
        /// lambdas.
        /// </summary>
        void IPiezoStage.Disable() => COMUtils.Try(Disable, typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(Disable)));

        /// <summary>
        /// The abstract version returns both bounds as one tuple, so a single wrapped call can
        /// produce two out values.
        /// </summary>
        void IPiezoStage.GetPositionRange(out StagePosition min, out StagePosition max)
        {
            (StagePosition item1, StagePosition item2) = COMUtils.Try(GetPositionRange, typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(GetPositionRange)));
            // The first tuple item (Min) becomes min and the second (Max) becomes max.
            min = item1;
            max = item2;
        }

        /// <summary>
        /// The lambda captures the three arguments, because the delegate given to COMUtils.Try
        /// takes none.
        /// </summary>
        void IPiezoStage.ResetPosition(StageAxisMask resetMask, StagePosition resetPosition, StageVelocity jogVelocity) => COMUtils.Try(() => ResetPosition(resetMask, resetPosition, jogVelocity), typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(ResetPosition)));

        void IPiezoStage.StartGotoRel(StageAxisMask movementMask, StagePosition targetDisplacement, StageVelocity maxVelocity) => COMUtils.Try(() => StartGotoRel(movementMask, targetDisplacement, maxVelocity), typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(StartGotoRel)));

        void IPiezoStage.StartGotoAbs(StageAxisMask movementMask, StagePosition targetPosition, StageVelocity maxVelocity) => COMUtils.Try(() => StartGotoAbs(movementMask, targetPosition, maxVelocity), typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(StartGotoAbs)));

        void IPiezoStage.StartJog(StageAxisMask movementMask, StageVelocity targetVelocity) => COMUtils.Try(() => StartJog(movementMask, targetVelocity), typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(StartJog)));

        void IPiezoStage.Stop(StageAxisMask stopMask) => COMUtils.Try(() => Stop(stopMask), typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(Stop)));

        /// <summary>
        /// timeOut is passed through unchanged; this class adds no units or checks.
        /// </summary>
        void IPiezoStage.WaitMoveCompleted(StageAxisMask movementMask, double timeOut) => COMUtils.Try(() => WaitMoveCompleted(movementMask, timeOut), typeof(PiezoStageException), x => ErrorCodes.OverrideCOMMessage(x, nameof(WaitMoveCompleted)));

        protected abstract void Enable();

        protected abstract void Disable();

        protected abstract (StagePosition Min, StagePosition Max) GetPositionRange();

        protected abstract void ResetPosition(StageAxisMask resetMask, StagePosition resetPosition, StageVelocity jogVelocity);

        protected abstract void StartGotoRel(StageAxisMask movementMask, StagePosition targetDisplacement, StageVelocity maxVelocity);

        protected abstract void StartGotoAbs(StageAxisMask movementMask, StagePosition targetPosition, StageVelocity maxVelocity);

        protected abstract void StartJog(StageAxisMask movementMask, StageVelocity targetVelocity);

        protected abstract void Stop(StageAxisMask stopMask);

        /// <summary>
        /// As with every other abstract member here, overrides are called only through the matching
        /// wrapper.
        /// </summary>
        protected abstract void WaitMoveCompleted(StageAxisMask movementMask, double timeOut);

    }
}
