/*
 * Reads camera-capability feature toggles from configuration, maps acquisition parameters to
 * capability and camera acquisition modes, and registers a dose-fractions file once camera
 * offloading ends. The toggle checks build on each other: the Falcon and Ceta checks first require
 * the general toggle. RegisterFractionsFileAsync holds a reference on the shared acquisition mode
 * from before the offload wait until its continuation runs, then either registers the written file
 * or reports the offload as failed.
 */
using CameraOffloadService.Interfaces.CameraOffloadJob;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TemApp.OneOmp.Extensions
{
    public static class CameraCapabilitiesExtensions
    {
        private const string FeatureToggleSection = "CameraCapabilities/FeatureToggles";
        private const string FeatureToggleEnabledKey = "Enabled";
        private const string FeatureToggleEnableFalconKey = "EnableFalcon";
        private const string FeatureToggleEnableCetaKey = "EnableCeta";

        public static bool IsCapFeatureEnabled(this IConfigHelper configHelper)
        {
            // A missing or unreadable value comes back as null and counts as disabled.
            return configHelper.GetBoolFromConfig(FeatureToggleSection, FeatureToggleEnabledKey) ?? false;
        }

        public static bool IsCapFalconFeatureEnabled(this IConfigHelper configHelper)
        {
            // The && short-circuits, so the Falcon key is read only when the general toggle is on;
            // with Enabled false and EnableFalcon true the result is false.
            return configHelper.IsCapFeatureEnabled() && (configHelper.GetBoolFromConfig(FeatureToggleSection, FeatureToggleEnableFalconKey) ?? false);
        }

        public static bool IsCapCetaFeatureEnabled(this IConfigHelper configHelper)
        {
            return configHelper.IsCapFeatureEnabled() && (configHelper.GetBoolFromConfig(FeatureToggleSection, FeatureToggleEnableCetaKey) ?? false);
        }

        public static CameraAcquisitionMode ToCameraAcquisitionMode(this CapAcquisitionMode capAcquisitionMode)
        {
            // Both dose-fraction modes map to Single, the same as a single acquisition; any value
            // outside the four listed cases throws.
            switch (capAcquisitionMode)
            {
                case CapAcquisitionMode.SingleAcquisition:
                case CapAcquisitionMode.DoseFractionRecording:
                case CapAcquisitionMode.DoseFractionPreview:
                    return CameraAcquisitionMode.Single;
                case CapAcquisitionMode.ContinuousAcquisition:
                    return CameraAcquisitionMode.Continuous;
                default:
                    throw new ArgumentOutOfRangeException(nameof(capAcquisitionMode), capAcquisitionMode, null);
            }
        }

        public static CapAcquisitionMode GetCapAcquisitionMode(this ICameraAcqParams acqParams, bool isPreview = false)
        {
            // isPreview only matters when intermediate images are on: isPreview true with
            // IntermediateImages false still gives SingleAcquisition.
            if (isPreview && acqParams.Readout.IntermediateImages)
            {
                return CapAcquisitionMode.DoseFractionPreview;
            }
            else if (acqParams.Readout.IntermediateImages)
            {
                return CapAcquisitionMode.DoseFractionRecording;
            }

            return CapAcquisitionMode.SingleAcquisition;
        }

        public static Task RegisterFractionsFileAsync(this ISharedDisposable<ICapCameraAcquisitionMode> sharedCameraAcquisitionMode, Omp.Shared.DMP.CameraOffloadServiceWrapper cameraOffloadServiceWrapper, IImageStorageParameters imageStorageParameters, string cameraId, string acquisitionId)
        {
            var dmpImageStorageParameters = imageStorageParameters as IDMPImageStorageParameters;
            // Parameters that are not DMP parameters need no registration, so a completed task is
            // returned and the shared mode is never referenced.
            if (dmpImageStorageParameters == null)
            {
                return Task.CompletedTask;
            }

            cameraOffloadServiceWrapper.ThrowWhenPreviousOffloadJobFailed(dmpImageStorageParameters.AcquisitionRunId);
            // Running the check before AddMe means a throw there leaves the reference count
            // untouched; the Dispose in the continuation releases this reference whatever the task
            // outcome.
            sharedCameraAcquisitionMode.AddMe();

            // The camera writes the fractions file into the recording's relative path under the storage root.
            string relativePath = sharedCameraAcquisitionMode.Object.DoseFractionRecording.RelativePath;

            // ContinueWith runs on success, fault and cancellation alike, and the returned task is
            // the continuation itself, so awaiting it also waits for registration; an exception
            // thrown inside it faults that task.
            return sharedCameraAcquisitionMode.Object.AcquisitionControl.WaitForOffloadingFinishedAsync().ContinueWith(x =>
            {
                sharedCameraAcquisitionMode.Dispose();

                if (x.Status != TaskStatus.RanToCompletion)
                {
                    cameraOffloadServiceWrapper.OffloadFailed(dmpImageStorageParameters.AcquisitionRunId, AcquisitionImageType.Unknown, relativePath, false);
                }
                else
                {
                    // First throws if the offload reported no files. With relativePath
                    // "run\frames" and an absoluteFileName ending in "fractions.mrc", the
                    // registered relative name is "run\frames\fractions.mrc".
                    var absoluteFileName = x.Result.First();
                    cameraOffloadServiceWrapper.RegisterFile(dmpImageStorageParameters, cameraId, acquisitionId, AcquisitionImageType.Unknown, System.IO.Path.Combine(relativePath, System.IO.Path.GetFileName(absoluteFileName)), absoluteFileName, false);
                }
            });
        }
    }
}
