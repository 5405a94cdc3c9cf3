/*
 * Converts autoloader COM interop enums into OMP values. Cassette slot state maps one-to-one,
 * while the detailed autoloader state is collapsed into five coarse OMP states. Both methods are
 * stateless switches that throw ArgumentOutOfRangeException for values they do not list.
 */
using Rendario.Applications.Common.Omp.Interface;
using IomAutoLoaderRCW;
using System;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversion methods for the IOM's Autoloader module.
    /// </summary>
    public static class AutoLoaderConversions
    {
        public static AutoloaderCassetteSlotState ToOmpAutoLoaderCassetteSlotState(
            this enCassetteSlotState cassetteSlotState)
        {
            switch (cassetteSlotState)
            {
                case enCassetteSlotState.eSlotAbsent:
                    return AutoloaderCassetteSlotState.Absent;
                case enCassetteSlotState.eSlotPresent:
                    return AutoloaderCassetteSlotState.Present;
                case enCassetteSlotState.eSlotInactive:
                    return AutoloaderCassetteSlotState.Inactive;
                // An unknown slot converts to OMP Unknown, unlike an unknown autoloader state
                // below, which throws.
                case enCassetteSlotState.eSlotUnknown:
                    return AutoloaderCassetteSlotState.Unknown;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cassetteSlotState), cassetteSlotState, null);
            }
        }

        public static AutoloaderState ToOmpAutoLoaderState(this enAutoloaderState autoLoaderState)
        {
            switch (autoLoaderState)
            {
                // Not initialized and waiting for queue sync are reported the same as locked out,
                // so the finer reason is not preserved in the OMP value.
                case enAutoloaderState.eStateNotInitialized:
                case enAutoloaderState.eStateLockedout:
                case enAutoloaderState.eStateWaitingForQueueSync:
                    return AutoloaderState.Lockedout;

                case enAutoloaderState.eStateReadyForOperation:
                // A completed cycle is reported as ready for operation, not as a separate OMP
                // state.
                case enAutoloaderState.eStateCycleComplete:
                    return AutoloaderState.ReadyForOperation;

                case enAutoloaderState.eStateReadyForUnload:
                    return AutoloaderState.ReadyForUnload;

                case enAutoloaderState.eStateError:
                    return AutoloaderState.Error;

                // All eight cycling sub-states collapse to Cycling. For example,
                // eStateCyclingExchangeNeedsHeater and eStateCyclingNewLoad both give Cycling, so
                // the sub-stage cannot be recovered from the OMP value.
                case enAutoloaderState.eStateCycling:
                case enAutoloaderState.eStateCyclingExchange:
                case enAutoloaderState.eStateCyclingExchangeInProgress:
                case enAutoloaderState.eStateCyclingExchangeNeedsFilter:
                case enAutoloaderState.eStateCyclingExchangeNeedsHeater:
                case enAutoloaderState.eStateCyclingNewLoad:
                case enAutoloaderState.eStateCyclingNewLoadOnStage:
                case enAutoloaderState.eStateCyclingNewLoadOnStageNeedsHeater:
                    return AutoloaderState.Cycling;

                // eStateUnknown is listed only to join the throw, so an unknown autoloader state
                // surfaces as an exception rather than as an OMP state.
                case enAutoloaderState.eStateUnknown:
                default:
                    throw new ArgumentOutOfRangeException(nameof(autoLoaderState), autoLoaderState, null);
            }
        }
    }
}
