/*
 * Extension helpers for BioQuantum acquisitions: one rejects any fractionation type other than an
 * equidistant one, and two read app settings, one that can override the storage format for
 * fractions and one that turns on asynchronous acquisitions.
 */
using System;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;

namespace TemApp.OneOmp.Extensions
{
    public static class BioQuantumExtensions
    {
        public static string FileFormatOverride { get; } = "BioquantumFractionsFileFormat";
        public static string DoAsyncAcquisition { get; } = "DoAsyncAcquisitionsForBioquantum";

        /// <summary>
        /// Throws NotSupportedException naming the fractionation type and the detector's camera
        /// type unless the type is an IEquidistantFractionation; a null type also fails the is test
        /// and throws.
        /// </summary>
        public static void VerifyFractionationType(this IBioQuantumAcqParams acqParams)
        {
            if (((IFractionatingParams)acqParams).FractionationType is IEquidistantFractionation)
            {
                return;
            }

            throw new NotSupportedException($"{((IFractionatingParams)acqParams).FractionationType} is not supported for {acqParams.BioQuantumCameraDetector.CameraType}.");
        }

        /// <summary>
        /// Checks for flag in AppSettings that overrides the BioQuantum fractions storage file format
        /// </summary>
        public static ImageFileFormat CheckOverrideFractionFileFormatFromConfig(this IConfigHelper configHelper, ImageFileFormat defaultValue)
        {
            var fileFormatString = configHelper.GetStringFromAppSettings(FileFormatOverride);

            // Case-insensitive parse; a missing or unparsable setting returns defaultValue
            // unchanged.
            if (!Enum.TryParse(fileFormatString, true, out ImageFileFormat storageFormat))
            {
                return defaultValue;
            }

            return storageFormat;
        }

        /// <summary>
        /// Checks if async acquisition are requested for bioquantum
        /// </summary>
        public static bool DoAsyncAcquisitionsForBioQuantum(this IConfigHelper configHelper)
        {
            // An absent setting yields null, which counts as false.
            return configHelper.GetBoolFromAppSettings(DoAsyncAcquisition) ?? false;
        }
    }
}
