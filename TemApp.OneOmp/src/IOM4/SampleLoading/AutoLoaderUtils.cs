/*
 * Chooses which wrapper to build around a raw autoloader COM object from the TEM server version,
 * and translates autoloader status codes and slot numbers between the IOM and OMP conventions. The
 * three factory methods take the same dispose stack, platform access and instrument and pass them
 * unchanged to the wrapper they create. The two version-based factories cast the untyped
 * autoloader object to the interface that version expects. The conversions are extension methods
 * used by wrappers such as IomAutoLoader, for example when a progress event arrives or a cartridge
 * index must be passed to the device.
 */
using System;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using IomAutoLoaderRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Generic.SampleLoading;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.SampleLoading;
using static TemApp.OneOmp.Interfaces.SampleLoading.AutoLoaderStatusDetail;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    public static class AutoLoaderUtils
    {
        /// <summary>
        /// Shared logger for the static methods, tagged with this class's type.
        /// </summary>
        private static LogMessage Log { get; } = new LogMessage(Constants.LogOriginator, typeof(AutoLoaderUtils));

        /// <summary>
        /// Picks the newest autoloader wrapper the server version allows by testing the thresholds
        /// from highest to lowest, so the first match wins; for example a version at or above TEM73
        /// but below TEM75 yields IomAutoLoader2_1. Each branch casts iomAutoLoader to the
        /// interface matching that wrapper and passes the cast through ThrowWhenNull, labelled with
        /// the interface name, before constructing the wrapper.
        /// </summary>
        public static IIomAutoLoader GetIomAutoLoader(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, object iomAutoLoader, Version temServerVersion)
        {
            if (temServerVersion >= Constants.TEM75)
            {
                return new IomAutoLoader3_1(disposeStack, platformAccess, instrument, iomAutoLoader.As<IAutoloader3_1>().ThrowWhenNull("IOMIAutoLoader3_1"));
            }

            if (temServerVersion >= Constants.TEM73)
            {
                return new IomAutoLoader2_1(disposeStack, platformAccess, instrument, iomAutoLoader.As<IAutoloader2_1>().ThrowWhenNull("IOMIAutoLoader2_1"));
            }

            // Versions below TEM71 fall through to the original IomAutoLoader over IAutoloader_1.
            return temServerVersion >= Constants.TEM71
                       ? new IomAutoLoader2(disposeStack, platformAccess, instrument, iomAutoLoader.As<IAutoloader2>().ThrowWhenNull("IOMIAutoLoader2"))
                       : new IomAutoLoader(disposeStack, platformAccess, instrument, iomAutoLoader.As<IAutoloader_1>().ThrowWhenNull("IOMIAutoLoader_1"));
        }

        /// <summary>
        /// Builds the buffer cycle wrapper in the same version-ordered way, but only when the
        /// instrument reports temperature control; every version from TEM73 up shares the 2_1
        /// wrapper.
        /// </summary>
        public static IAutoLoaderBufferCycle GetAutoLoaderBufferCycle(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, object iomAutoLoader, Version temServerVersion)
        {
            // Without temperature control no cast is attempted, so iomAutoLoader is not inspected
            // and a placeholder cycle is returned instead.
            if (!instrument.TemperatureControl.IsAvailable)
            {
                Log.Developer1.Information($"Temperature control not available, returning UnAvailableAutoLoaderBufferCycle.");
                return new UnAvailableAutoLoaderBufferCycle();
            }

            if (temServerVersion >= Constants.TEM73)
            {
                return new AutoLoaderBufferCycle2_1(disposeStack, platformAccess, instrument, iomAutoLoader.As<IAutoloader2_1>().ThrowWhenNull("IOMIAutoLoader2_1"));
            }

            return temServerVersion >= Constants.TEM71
                       ? new AutoLoaderBufferCycle2(disposeStack, platformAccess, instrument, iomAutoLoader.As<IAutoloader2>().ThrowWhenNull("IOMIAutoLoader2"))
                       : new AutoLoaderBufferCycle(disposeStack, platformAccess, instrument, iomAutoLoader.As<IAutoloader_1>().ThrowWhenNull("IOMIAutoLoader_1"));
        }

        /// <summary>
        /// Chooses the temperature control by probing the object's interfaces rather than the
        /// server version: IAutoloader2_1 is preferred, then IAutoloader2, and an object
        /// implementing neither leaves temperatureControl null.
        /// </summary>
        public static ITemperatureControl GetSupportedTemperatureControl(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, object iomAutoLoader)
        {
            var supportedAutoLoader = iomAutoLoader as IAutoloader2_1;
            var temperatureControl = supportedAutoLoader != null
                                         ? supportedAutoLoader.TemperatureControl
                                         : (iomAutoLoader is IAutoloader2 autoLoader)
                                             ? autoLoader.TemperatureControl
                                             : null;

            // A null TemperatureControl from a supported interface is treated the same as an
            // unsupported interface and ends in the exception below.
            if (temperatureControl != null)
            {
                return new TemperatureControl(disposeStack, platformAccess, instrument, temperatureControl);
            }

            throw new TemperatureControlException("ITemperatureControl3 is not supported.");
        }

        /// <summary>
        /// Maps a device progress code to an action plus a step number within that action, keeping
        /// additionalInfo as the third part; the tuple is converted to AutoLoaderStatusDetail on
        /// return. Steps count from 0 separately for Loading (0 to 11) and Unloading (0 to 11),
        /// while actions without steps use -1. For example stsDetails_Before_HolderToNeedleTray
        /// gives (Loading, 2, additionalInfo).
        /// </summary>
        public static AutoLoaderStatusDetail ToAutoLoaderStatusDetail(this enStatusDetails statusDetail, string additionalInfo)
        {
            switch (statusDetail)
            {
                case enStatusDetails.stsDetails_Done:
                    return (AutoLoaderAction.Done, -1, additionalInfo);

                case enStatusDetails.stsDetails_Before_Init:
                    return (AutoLoaderAction.Initializing, -1, additionalInfo);

                case enStatusDetails.stsDetails_Before_Docking:
                    return (AutoLoaderAction.Docking, -1, additionalInfo);

                case enStatusDetails.stsDetails_Before_UnDocking:
                    return (AutoLoaderAction.UnDocking, -1, additionalInfo);

                case enStatusDetails.stsDetails_Before_MappingSlot:
                    return (AutoLoaderAction.MappingSlot, -1, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleTrayToLoader:
                    return (AutoLoaderAction.Loading, 0, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleUnloadRet:
                    return (AutoLoaderAction.Loading, 1, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderToNeedleTray:
                    return (AutoLoaderAction.Loading, 2, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderLoadingRet:
                    return (AutoLoaderAction.Loading, 3, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderMoveToPostion:
                    return (AutoLoaderAction.Loading, 4, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleLoadingRet:
                    return (AutoLoaderAction.Loading, 5, additionalInfo);

                case enStatusDetails.stsDetails_Before_TEMStageSetLoadingPosition:
                    return (AutoLoaderAction.Loading, 6, additionalInfo);

                case enStatusDetails.stsDetails_Before_TEMStageCartridgeMove:
                    return (AutoLoaderAction.Loading, 7, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleToCartridgeHolder:
                    return (AutoLoaderAction.Loading, 8, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderLoadingPos:
                    return (AutoLoaderAction.Loading, 9, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderMoveToInitPos:
                    return (AutoLoaderAction.Loading, 10, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleToTray:
                    return (AutoLoaderAction.Loading, 11, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleTrayToHolder:
                    return (AutoLoaderAction.Unloading, 0, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleToHolder:
                    return (AutoLoaderAction.Unloading, 1, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderMoveOutStage:
                    return (AutoLoaderAction.Unloading, 2, additionalInfo);

                case enStatusDetails.stsDetails_Before_TEMStageCartridgeMoveToOrigin:
                    return (AutoLoaderAction.Unloading, 3, additionalInfo);

                case enStatusDetails.stsDetails_Before_LoadingTempPosition:
                    return (AutoLoaderAction.Unloading, 4, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderToNeedle:
                    return (AutoLoaderAction.Unloading, 5, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleTrayToOrigin:
                    return (AutoLoaderAction.Unloading, 6, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleToNeedleTray:
                    return (AutoLoaderAction.Unloading, 7, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleToCartridgeHolderRet:
                    return (AutoLoaderAction.Unloading, 8, additionalInfo);

                case enStatusDetails.stsDetails_Before_TempHolderToCartridgeHolder:
                    return (AutoLoaderAction.Unloading, 9, additionalInfo);

                case enStatusDetails.stsDetails_Before_HolderMoveToInitPos_Retry:
                    return (AutoLoaderAction.Unloading, 10, additionalInfo);

                case enStatusDetails.stsDetails_Before_NeedleTrayToOriginRet:
                    return (AutoLoaderAction.Unloading, 11, additionalInfo);

                case enStatusDetails.stsDetails_Before_ReleaseAccessOctagon:
                    return (AutoLoaderAction.EndAccessOctagon, -1, additionalInfo);

                // Any code not listed becomes Other with step -1 instead of throwing.
                default:
                    return (AutoLoaderAction.Other, -1, additionalInfo);
            }
        }

        /// <summary>
        /// Converts a zero-based OMP cartridge index into the one-based IOM slot value; the index
        /// is checked against 0 and Constants.MaxCartridgeIndex first, so index 0 becomes slot
        /// value 1.
        /// </summary>
        public static enAutoloaderSlotInfo ToIomAutoLoaderSlotInfo(this int index)
        {
            index.ThrowWhenOutOfRange(0, Constants.MaxCartridgeIndex, nameof(index));
            return (enAutoloaderSlotInfo)(index + 1);
        }

        /// <summary>
        /// Inverse of ToIomAutoLoaderSlotInfo, subtracting 1 without a range check, so slot value 1
        /// gives index 0.
        /// </summary>
        public static int ToOmpSlotIndex(this enAutoloaderSlotInfo slotInfo)
        {
            return (int)slotInfo - 1;
        }
    }
}
