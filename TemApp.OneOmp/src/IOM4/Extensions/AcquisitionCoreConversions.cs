/*
 * Converts acquisition-core COM interop enums for detector insertion and task state into their OMP
 * equivalents, in one direction only; each method is a stateless switch that throws
 * ArgumentOutOfRangeException with the offending value when no case matches.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using IomAcquisitionCoreRCW;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversion methods for the IOM's Acquisition Core module.
    /// </summary>
    public static class AcquisitionCoreConversions
    {
        public static Rendario.Applications.Common.Omp.Interface.DetectorInsertionState ToOmpDetectorInsertionState(this IomAcquisitionCoreRCW.DetectorInsertionState detectorInsertionState)
        {
            // Five insertion states map one-to-one by name, including Moving and Faulted, so a
            // detector in transit or in error stays distinguishable from a settled one.
            switch (detectorInsertionState)
            {
                case IomAcquisitionCoreRCW.DetectorInsertionState.eRetracted:
                    return Rendario.Applications.Common.Omp.Interface.DetectorInsertionState.Retracted;
                case IomAcquisitionCoreRCW.DetectorInsertionState.eMoving:
                    return Rendario.Applications.Common.Omp.Interface.DetectorInsertionState.Moving;
                case IomAcquisitionCoreRCW.DetectorInsertionState.eInserted:
                    return Rendario.Applications.Common.Omp.Interface.DetectorInsertionState.Inserted;
                case IomAcquisitionCoreRCW.DetectorInsertionState.eEngaged:
                    return Rendario.Applications.Common.Omp.Interface.DetectorInsertionState.Engaged;
                case IomAcquisitionCoreRCW.DetectorInsertionState.eFaulted:
                    return Rendario.Applications.Common.Omp.Interface.DetectorInsertionState.Faulted;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(detectorInsertionState), detectorInsertionState, null);
            }
        }

        public static ServerTaskState ToOmpServerTaskState(this TaskState taskState)
        {
            switch (taskState)
            {
                case TaskState.eTaskStateRunning:
                    return ServerTaskState.ServerTaskStateRunning;
                case TaskState.eTaskStateCanceling:
                    return ServerTaskState.ServerTaskStateAborting;
                // An idle core task becomes ServerTaskStateReady rather than ServerTaskStateIdle,
                // and canceling becomes ServerTaskStateAborting, so OMP callers see an idle core
                // task as ready.
                case TaskState.eTaskStateIdle:
                    return ServerTaskState.ServerTaskStateReady;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(taskState), taskState, null);
            }
        }
    }
}
