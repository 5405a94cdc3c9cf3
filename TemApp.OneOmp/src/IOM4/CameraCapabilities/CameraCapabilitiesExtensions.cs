/*
 * Translates between the application's camera-capability types and the IOM4 acquisition COM
 * interfaces. Acquisition-mode and exposure-settings enum values map to interface IDs (IIDs),
 * which the IOM4 factories use as keys for their support checks and create calls. Raw COM objects
 * that a factory returns are wrapped into the matching Cap wrapper according to the requested
 * type. Fractionation settings convert in both directions between the OMP fractionation types and
 * the Cap wrappers.
 */
using System;
using System.Collections.Generic;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using ICameraDetector2 = IomAcquisitionCameraRCW.ICameraDetector2;
using IAcquisitionFactory = Iom4AcquisitionRCW.IAcquisitionFactory;
using ISingleAcquisition = Iom4AcquisitionRCW.ISingleAcquisition;
using IDoseFractionRecording = Iom4AcquisitionRCW.IDoseFractionRecording;
using IDoseFractionPreview = Iom4AcquisitionRCW.IDoseFractionPreview;
using IExposureSettingsTimeBased = Iom4AcquisitionRCW.IExposureSettingsTimeBased;
using IEquidistantFractions = Iom4AcquisitionRCW.IEquidistantFractions;
using IAllFramesAsFractions = Iom4AcquisitionRCW.IAllFramesAsFractions;
using IDoseFractionTypeLimits = Iom4AcquisitionRCW.IDoseFractionTypeLimits;
using IDoseFractionRecordingFormat = Iom4AcquisitionRCW.IDoseFractionRecordingFormat;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public static class CameraCapabilitiesExtensions
    {
        /// <summary>
        /// The camera supports capabilities only when the same COM object also implements
        /// IAcquisitionFactory; this is a type test and makes no call to the device.
        /// </summary>
        public static bool SupportsCameraCapabilities(this ICameraDetector2 iomCamera) => iomCamera is IAcquisitionFactory;

        #region AcquisitionMode

        /// <summary>
        /// The keys of this table are the only modes that GetCapAcquisitionModes can yield and that
        /// ToIomInterfaceId accepts; typeof(...).GUID gives the interop interface's IID.
        /// </summary>
        private static Dictionary<CapAcquisitionMode, Guid> AvailableAcquisitionModes { get; } = new()
        {
            {CapAcquisitionMode.SingleAcquisition, typeof(ISingleAcquisition).GUID},
            {CapAcquisitionMode.DoseFractionRecording, typeof(IDoseFractionRecording).GUID},
            {CapAcquisitionMode.DoseFractionPreview, typeof(IDoseFractionPreview).GUID},
        };

        /// <summary>
        /// Any mode missing from the table throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public static Guid ToIomInterfaceId(this CapAcquisitionMode acquisitionMode) => AvailableAcquisitionModes[acquisitionMode];

        /// <summary>
        /// This is a deferred iterator, so the factory's SupportsAcquisitionMode indexer is queried
        /// when the result is enumerated, and again on every enumeration. It is not queried when
        /// this method is called.
        /// </summary>
        public static IEnumerable<CapAcquisitionMode> GetCapAcquisitionModes(this IAcquisitionFactory iomAcquisitionFactory)
        {
            foreach (var acquisitionMode in AvailableAcquisitionModes)
            {
                if (iomAcquisitionFactory.SupportsAcquisitionMode[acquisitionMode.Value]) yield return acquisitionMode.Key;
            }
        }

        #endregion AcquisitionMode

        #region ExposureSettings

        /// <summary>
        /// Only TimeBased is listed, so ToIomInterfaceId throws KeyNotFoundException for any other
        /// exposure type.
        /// </summary>
        private static Dictionary<ExposureSettingsType, Guid> AvailableExposureSettings { get; } = new()
        {
            {ExposureSettingsType.TimeBased, typeof(IExposureSettingsTimeBased).GUID},
        };

        public static Guid ToIomInterfaceId(this ExposureSettingsType type) => AvailableExposureSettings[type];

        public static ICapExposureSettings ToCapExposureSettings(this ExposureSettingsType type, object iomExposureSettings)
        {
            switch (type)
            {
                case ExposureSettingsType.TimeBased:
                    // The object returned by the factory must implement
                    // IExposureSettingsTimeBased; otherwise the as-cast yields null and an
                    // ArgumentException reports what was received.
                    return new CapExposureSettingsTimeBased(iomExposureSettings as IExposureSettingsTimeBased
                        ?? throw new ArgumentException($"{nameof(iomExposureSettings)} is not a " +
                                                       $"IOMIExposureSettingsTimeBased instance, " +
                                                       $"it is: {iomExposureSettings}."), true);

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        #endregion ExposureSettings

        #region Fractionation

        /// <summary>
        /// The OMP fractionation type picks the branch, and iomFractionationType must be the COM
        /// object of the matching kind, or an ArgumentException is thrown.
        /// </summary>
        public static ICapFractionationSettings ToCapFractionationSettings(this Rendario.Applications.Common.Omp.Interface.IFractionationType fractionationType, object iomFractionationType)
        {
            switch (fractionationType)
            {
                case Rendario.Applications.Common.Omp.Interface.IEquidistantFractionation ompEquidistantFractionation:
                    var iomEquidistantFractions = iomFractionationType as IEquidistantFractions
                        ?? throw new ArgumentException($"{nameof(iomFractionationType)} is not a " +
                                                       $"IOMIEquidistantFractions instance, " +
                                                       $"it is: {iomFractionationType}.");
                    // The limits and recording-format interfaces are taken from the same COM
                    // object that holds the fraction count.
                    ICapFractionationSettingsEquidistant capEquidistantFractionation = new CapFractionationSettingsEquidistant(iomEquidistantFractions,
                        iomEquidistantFractions.As<IDoseFractionTypeLimits>(),
                        iomEquidistantFractions.As<IDoseFractionRecordingFormat>());
                    // The count is set through the interface property, so COM errors go through
                    // COMUtils.Try; for example, an OMP fractionation of 40 fractions writes 40 to
                    // the COM object.
                    capEquidistantFractionation.NumberOfFractions = ompEquidistantFractionation.NumberOfFractions;
                    return capEquidistantFractionation;
                case Rendario.Applications.Common.Omp.Interface.IEerFractionation:
                    var iomAllFramesAsFractions = iomFractionationType as IAllFramesAsFractions
                        ?? throw new ArgumentException($"{nameof(iomFractionationType)} is not a " +
                                                       $"IOMIAllFramesAsFractions instance, " +
                                                       $"it is: {iomFractionationType}.");
                    // EER maps to the all-frames wrapper, built without limits, so its limit
                    // members throw NotSupportedException.
                    return new CapFractionationSettingsAllFrames(iomAllFramesAsFractions,
                        iomAllFramesAsFractions.As<IDoseFractionRecordingFormat>());

                default:
                    throw new ArgumentOutOfRangeException(nameof(fractionationType), fractionationType, null);
            }
        }

        /// <summary>
        /// A null input gives a null result rather than an exception.
        /// </summary>
        public static Rendario.Applications.Common.Omp.Interface.IFractionationType? ToOmpFractionationType(this ICapFractionationSettings? capFractionationSettings)
        {
            if (capFractionationSettings == null)
                return null;

            switch (capFractionationSettings.Type)
            {
                case FractionationType.EquidistantFractionation:
                    var ompFractionationAliqueous = new Rendario.Applications.Common.Omp.Interface.EquidistantFractionation();
                    // The cast assumes every wrapper reporting EquidistantFractionation implements
                    // ICapFractionationSettingsEquidistant; any other wrapper throws
                    // InvalidCastException.
                    ompFractionationAliqueous.SetNumberOfFractions(((ICapFractionationSettingsEquidistant) capFractionationSettings).NumberOfFractions);
                    return ompFractionationAliqueous;
                case FractionationType.AllFramesFractionation:
                    // No settings are carried over, because the EER type is created with defaults
                    // only.
                    return new Rendario.Applications.Common.Omp.Interface.EerFractionation();
                default:
                    throw new ArgumentOutOfRangeException(nameof(capFractionationSettings.Type), capFractionationSettings.Type, null);
            }
        }

        #endregion Fractionation
    }
}
