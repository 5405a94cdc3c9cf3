/*
 * Drives a piezo stage through the IOM stage COM interface, converting common stage types to IOM
 * types and back. Position reports the stage setpoint, and absolute moves are expressed as
 * relative moves from it. Reset requests for the X-Y and X-Y-Z masks are split into single-axis
 * resets, each followed by a blocking settling delay. IOM position and velocity values are created
 * as disposable wrappers and released when each method returns.
 */
using System;
using System.Threading.Tasks;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.SharedObjects;

using Core.Shared.Utilities.Dispose;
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
    /// Overrides the <see cref="PiezoStageBase{T}"/> to implement the Piezo stage using the <see cref="IomStageRCW"/>.
    /// </summary>
    public class PiezoStage : PiezoStageBase<IomStageRCW.IPiezoStage>
    {
        #region Properties
        #region Overrides of PiezoStageBase<IPiezoStage>

        /// <inheritdoc />
        protected override bool IsEnabled => IOMPiezoStage.IsEnabled();

        /// <inheritdoc />
        protected override StagePosition Position => IOMPiezoStage.Setpoint.ToOmpStagePosition();

        /// <inheritdoc />
        protected override StageVelocity JogVelocity => (IOMPiezoStage.JogVelocity ?? throw new PiezoStageException("Unable to retrieve jog velocity, stage not enabled")).ToOmpStageVelocity();

        #endregion
        #endregion

        /// <inheritdoc />
        public PiezoStage(
            IDisposeStack disposeStack,
            IPlatformAccess platformAccess,
            IInstrument instrument,
            IomStageRCW.IPiezoStage iomPiezoStage) : base(disposeStack, platformAccess, instrument, iomPiezoStage)
        {
        }

        #region Overrides of PiezoStageBase<IPiezoStage>

        /// <inheritdoc />
        protected override void Enable()
        {
            IOMPiezoStage.Enable();
        }

        /// <inheritdoc />
        protected override void Disable()
        {
            IOMPiezoStage.Disable();
        }

        protected override (StagePosition Min, StagePosition Max) GetPositionRange()
        {
            // The server returns both bounds through out parameters; they are converted first and
            // then sorted per axis below.
            IOMPiezoStage.GetPositionRange(out var minPosition, out var maxPosition);
            var minPos = minPosition.ToOmpStagePosition();
            var maxPos = maxPosition.ToOmpStagePosition();

            // ensure min < max
            var temp = new StagePosition(Math.Min(minPos.X, maxPos.X), Math.Min(minPos.Y, maxPos.Y), Math.Min(minPos.Z, maxPos.Z));
            // Each axis is sorted on its own, so min is at most max even when the server gives the
            // bounds swapped; for example min (5,-1,0) and max (2,3,0) become min (2,-1,0) and max
            // (5,3,0). Only X, Y and Z are carried into the result.
            maxPos = new StagePosition(Math.Max(minPos.X, maxPos.X), Math.Max(minPos.Y, maxPos.Y), Math.Max(minPos.Z, maxPos.Z));
            // minPos is replaced only after maxPos is built, because the Max calls still need the
            // original minimum, which is why temp holds the new one.
            minPos = temp;

            return (minPosition: minPos, maxPosition: maxPos);
        }

        /// <inheritdoc />
        protected override void ResetPosition(
            StageAxisMask resetMask,
            StagePosition resetPosition,
            StageVelocity jogVelocity)
        {
            // Both wrappers are disposed when the method returns, after every per-axis reset and
            // its settling delay have finished.
            using var iomResetPosition = resetPosition.ToIomStagePosition();
            using var iomVelocity = jogVelocity.ToIomStageVelocity();
            // The jog velocity gets the same absolute-velocity conversion as relative moves before
            // it reaches the server.
            iomVelocity.Object.ToAbsoluteStageVelocity();

            // Example: X|Y gives two calls, one per axis, each with its own settling delay, and
            // X|Y|Z gives three. Any other mask, including a single axis or a combination such as
            // X|Z, goes to the server as one call with one delay.
            switch (resetMask)
            {
                case StageAxisMask.XAxis | StageAxisMask.YAxis:
                    ResetPosition((int)StageAxisMask.XAxis, iomResetPosition.Object, iomVelocity.Object);
                    ResetPosition((int)StageAxisMask.YAxis, iomResetPosition.Object, iomVelocity.Object);
                    break;
                case StageAxisMask.XAxis | StageAxisMask.YAxis | StageAxisMask.ZAxis:
                    ResetPosition((int)StageAxisMask.XAxis, iomResetPosition.Object, iomVelocity.Object);
                    ResetPosition((int)StageAxisMask.YAxis, iomResetPosition.Object, iomVelocity.Object);
                    ResetPosition((int)StageAxisMask.ZAxis, iomResetPosition.Object, iomVelocity.Object);
                    break;
                default:
                    ResetPosition((int)resetMask, iomResetPosition.Object, iomVelocity.Object);
                    break;
            }
        }

        /// <inheritdoc />
        protected override void StartGotoRel(
            StageAxisMask movementMask,
            StagePosition targetDisplacement,
            StageVelocity maxVelocity)
        {
            using var targetRel = targetDisplacement.ToIomStagePosition();
            using var velocity = maxVelocity.ToIomStageVelocity();

            // Piezo stage always expects absolute velocity
            velocity.Object.ToAbsoluteStageVelocity();

            // The mask is passed as its integer value; the position and velocity wrappers are
            // released once this call returns.
            IOMPiezoStage.StartGotoRel((int)movementMask, targetRel.Object, velocity.Object);
        }

        /// <inheritdoc />
        protected override void StartGotoAbs(
            StageAxisMask movementMask,
            StagePosition targetPosition,
            StageVelocity maxVelocity)
        {
            // The server moves the piezo stage relative to its setpoint only, so the absolute target
            // is turned into the displacement from the current setpoint.
            var current = Position;
            // Example: setpoint X 10 and target X 15 give a displacement of 5. All five axes are
            // differenced this way whatever the mask holds.
            StartGotoRel(movementMask,
                new StagePosition(targetPosition.X - current.X, targetPosition.Y - current.Y, targetPosition.Z - current.Z, targetPosition.A - current.A, targetPosition.B - current.B),
                maxVelocity);
        }

        /// <inheritdoc />
        protected override void StartJog(
            StageAxisMask movementMask,
            StageVelocity targetVelocity)
        {
            using var jogVelocity = targetVelocity.ToIomStageVelocity();

            IOMPiezoStage.StartJog((int)movementMask, jogVelocity.Object);
        }

        /// <inheritdoc />
        protected override void Stop(StageAxisMask stopMask)
        {
            IOMPiezoStage.Stop((int)stopMask);
        }

        /// <inheritdoc />
        protected override void WaitMoveCompleted(StageAxisMask movementMask, double timeout)
        {
            // The timeout is passed through unchanged, and the mask again as its integer value.
            IOMPiezoStage.WaitMoveCompleted((int)movementMask, timeout);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Resets the axes position and sleeps <see cref="Constants.PiezoStageSettlingTime"/> afterwards to allow the axis
        /// to settle into the new absolute zero position.
        /// </summary>
        protected virtual void ResetPosition(int axisMask, IomStageRCW.StagePosition stagePosition, IomStageRCW.StageVelocity stageVelocity)
        {
            // Each call blocks the calling thread for the settling time after the server call
            // returns, so resetting N axes one by one costs N settling periods.
            IOMPiezoStage.ResetPosition(axisMask, stagePosition, stageVelocity);
            Task.Delay(Constants.PiezoStageSettlingTime)
                .Wait();
        }

        #endregion
    }
}
