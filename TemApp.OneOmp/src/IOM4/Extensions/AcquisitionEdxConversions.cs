/*
 * Converts EDX acquisition values between OMP and the IOM EDX COM interop types. A stop criterion
 * goes from an OMP object to a newly created IOM COM object, and a SuperX shutter state goes from
 * IOM to OMP. Both methods are stateless switches that throw ArgumentOutOfRangeException when
 * nothing matches.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using IomAcquisitionEdxRCW;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Extensions;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversion methods for the IOM's Acquisition EDX module.
    /// </summary>
    public static class AcquisitionEdxConversions
    {
        /// <summary>
        /// Chooses the IOM criterion class by the runtime type of the OMP criterion and builds it
        /// through ToDisposableCOMInstance, passing a factory that creates the IOM object and
        /// copies the time value across. The result is typed as a disposable wrapper around the IOM
        /// criterion rather than the bare COM object. A null criterion matches no type pattern and
        /// reaches the throw.
        /// </summary>
        public static
            Core.Shared.Utilities.Interfaces.IDisposable<IomAcquisitionEdxRCW.IEdxStopCriterion>
            ToIomEdxStopCriterion(this Rendario.Applications.Common.Omp.Interface.IEdxStopCriterion edxStopCriterion)
        {
            switch (edxStopCriterion)
            {
                case EdxRealTimeCriterion ompEdxRealTimeCriterion:
                    return ompEdxRealTimeCriterion.ToDisposableCOMInstance(source =>
                    {
                        var instance = new EdxRealTimeStopCriterion
                        {
                            RealTime = source.RealTime
                        };
                        return instance;
                    });
                case EdxLiveTimeCriterion ompEdxLiveTimeCriterion:
                    return ompEdxLiveTimeCriterion.ToDisposableCOMInstance(source =>
                    {
                        var instance = new EdxLiveTimeStopCriterion
                        {
                            LiveTime = ompEdxLiveTimeCriterion.LiveTime
                        };
                        return instance;
                    });
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(edxStopCriterion), edxStopCriterion, null);
            }
        }

        public static ShutterState ToOmpShutterState(this SuperXShutterState shutterState)
        {
            switch (shutterState)
            {
                case SuperXShutterState.eSuperXShutterClosed:
                    return ShutterState.ShutterClosed;
                case SuperXShutterState.eSuperXShutterOpening:
                    return ShutterState.ShutterOpening;
                case SuperXShutterState.eSuperXShutterOpen:
                    return ShutterState.ShutterOpen;
                case SuperXShutterState.eSuperXShutterClosing:
                    return ShutterState.ShutterClosing;
                // Software and hardware shutter errors stay distinct on the OMP side, as do the
                // two transitional states, so all six listed states convert one-to-one.
                case SuperXShutterState.eSuperXShutterErrorSW:
                    return ShutterState.ShutterErrorSw;
                case SuperXShutterState.eSuperXShutterErrorHW:
                    return ShutterState.ShutterErrorHw;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(shutterState), shutterState, null);
            }
        }
    }
}
