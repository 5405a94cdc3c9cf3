/*
 * Runs camera acquisitions for a direct-detection camera that can save image fractions to disk,
 * either blocking until the image is returned or on a background task. AcquireImage first waits on
 * and clears any earlier background task, then checks that no earlier DMP offload job failed, and
 * lets the caller's canDoAsync delegate pick the path. The background path returns as soon as the
 * first fraction file appears in the storage folder, and the image is collected later through
 * GetAcquisitionResult. Both paths share AcquireImageSync, which retries on COM errors, narrows
 * 32-bit images to 16 bits, gathers the written fraction files into a BioQuantumRawImageSet and
 * may schedule their offload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Imaging.IO;
using Omp.Shared.DMP;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Tasks;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Generic.Gatan
{
    public sealed class BioQuantumDynamicAcquisitionK2
    {
        private static readonly LogMessage Log = new LogMessage(Constants.LogOriginator, typeof(BioQuantumDynamicAcquisitionK2));
        private const int DefaultIntervalBetweenAcquisitionAttemptsInSeconds = 30;
        private const int DefaultAcquisitionTaskTimeoutInMinutes = 10;
        private const int DefaultSaveFractionsTimeoutInSeconds = 300;
        /// <summary>
        /// Set by the background task when it finishes and read by GetAcquisitionResult only after
        /// that task has been waited on; reset to null at the start of every AcquireImage call, so
        /// it stays null after a blocking acquisition.
        /// </summary>
        private RawImageResult LastAsyncAcquisitionResult { get; set; }
        /// <summary>
        /// The pending background acquisition, or null when none was started or it has already been
        /// waited on.
        /// </summary>
        private Task AcquisitionTask { get; set; }
        private CameraOffloadServiceWrapper cameraOffloadServiceWrapper;
        /// <summary>
        /// Created on first use and reused for later offload checks and jobs.
        /// </summary>
        private CameraOffloadServiceWrapper CameraOffloadServiceWrapper => cameraOffloadServiceWrapper ?? (cameraOffloadServiceWrapper = new CameraOffloadServiceWrapper());

        private IPlatformAccess PlatformAccess { get; }
        private IBioQuantumCameraDetector CameraDetector { get; }
        private IBioQuantumRevisor<IGatanDirectDetectionCameraContext> Revisor { get; }

        /// <summary>
        /// Total tries, the first included, that AcquireImageSync makes when the camera throws a
        /// COMException.
        /// </summary>
        public int MaxAcquisitionAttempts { get; } = 3;
        /// <summary>
        /// The time interval between acquisition attempts.
        /// </summary>
        public TimeSpan IntervalBetweenAcquisitionAttempts { get; set; } = TimeSpan.FromSeconds(DefaultIntervalBetweenAcquisitionAttemptsInSeconds);

        /// <summary>
        /// Upper bound on how long a new acquisition or a result request waits for the previous
        /// background acquisition before failing.
        /// </summary>
        public TimeSpan AcquisitionTaskTimeout { get; set; } = TimeSpan.FromMinutes(DefaultAcquisitionTaskTimeoutInMinutes);
        /// <summary>
        /// Added to the exposure time to bound the wait for the first fraction file; with a 2 s
        /// exposure and the default 300 s, the wait is 302 s.
        /// </summary>
        public TimeSpan SaveFractionsTimeout { get; set; } = TimeSpan.FromSeconds(DefaultSaveFractionsTimeoutInSeconds);

        public BioQuantumDynamicAcquisitionK2(IPlatformAccess platformAccess, IBioQuantumCameraDetector cameraDetector, IBioQuantumRevisor<IGatanDirectDetectionCameraContext> revisor)
        {
            PlatformAccess = platformAccess;
            CameraDetector = cameraDetector;
            Revisor = revisor;
        }

        /// <summary>
        /// Take an image and return the result.
        /// </summary>
        public RawImageResult AcquireImage(IBioQuantumAcqParams acqParams, string rootStoragePath,
            Action<IBioQuantumAcqParams> prepareGenericAcquisitionSettings,
            Func<CapAcquisitionMode, Core.Shared.Utilities.Interfaces.IDisposable<ICapCameraAcquisitionMode>> createCameraAcquisitionMode,
            Func<ICapCameraAcquisitionMode, IBioQuantumAcqParams, Core.Shared.Utilities.Interfaces.IDisposable<IGatanDirectDetectionCameraContext>> prepareCameraContext,
            Func<ICapCameraAcquisitionMode, IGatanDirectDetectionCameraContext, RawImageResult> doAcquireImage,
            Func<IBioQuantumCameraDetector, IBioQuantumAcqParams, bool> canDoAsync)
        {
            // Stays null when the acquisition runs in the background; the image is then fetched
            // through GetAcquisitionResult.
            RawImageResult result = null;

            // start async acquisition
            WaitOnPreviousAcquisition();
            // Both checks run before a new acquisition starts, so a failure of the earlier
            // background task or of its offload job is rethrown from this next call.
            ThrowWhenPreviousDMPOffloadJobFailed(acqParams);

            LastAsyncAcquisitionResult = null;
            if (canDoAsync(CameraDetector, acqParams))
            {
                AcquireImageAsync(acqParams, rootStoragePath, prepareGenericAcquisitionSettings, createCameraAcquisitionMode, prepareCameraContext, doAcquireImage);
            }
            else
            {
                // handle sync acquisition
                result = AcquireImageSync(acqParams, rootStoragePath, prepareGenericAcquisitionSettings, createCameraAcquisitionMode, prepareCameraContext, doAcquireImage);
            }

            return result;
        }

        /// <summary>
        /// Blocks until any background acquisition finishes or AcquisitionTaskTimeout passes,
        /// rethrowing its exception; after a blocking acquisition this returns null.
        /// </summary>
        public RawImageResult GetAcquisitionResult()
        {
            WaitOnPreviousAcquisition();

            return LastAsyncAcquisitionResult;
        }

        private void WaitOnPreviousAcquisition()
        {
            if (AcquisitionTask == null)
            {
                return;
            }

            try
            {
                // On timeout this throws without touching the task, which may still be running.
                var completed = AcquisitionTask.Wait(AcquisitionTaskTimeout);
                if (!completed)
                {
                    throw new AcquisitionException("Previous acquisition was not completed in time.");
                }
            }
            catch (AggregateException ae)
            {
                // Task.Wait wraps a task's failure in an AggregateException; this rethrows the
                // inner exception with its original stack trace so callers see the acquisition
                // error itself.
                ExceptionDispatchInfo.Capture(ae.InnerException ?? ae).Throw();
            }
            finally
            {
                // Only a finished task may be disposed; the reference is cleared either way, so
                // after a timeout the next call does not wait on that task again.
                if (AcquisitionTask.IsCompleted)
                {
                    AcquisitionTask.Dispose();
                }
                AcquisitionTask = null;
            }
        }

        private void AcquireImageAsync(IBioQuantumAcqParams acqParams, string rootStoragePath,
            Action<IBioQuantumAcqParams> prepareGenericAcquisitionSettings,
            Func<CapAcquisitionMode, Core.Shared.Utilities.Interfaces.IDisposable<ICapCameraAcquisitionMode>> createCameraAcquisitionMode,
            Func<ICapCameraAcquisitionMode, IBioQuantumAcqParams, Core.Shared.Utilities.Interfaces.IDisposable<IGatanDirectDetectionCameraContext>> prepareCameraContext,
            Func<ICapCameraAcquisitionMode, IGatanDirectDetectionCameraContext, RawImageResult> doAcquireImage)
        {
            // The folder watcher is armed before the acquisition task starts so the first
            // fraction's creation event cannot be missed; the method then blocks until that file
            // appears or the wait times out, and returns while the background task may still be
            // running.
            using (var waitOnFirstFraction = WaitForFirstFractionFileAsync(acqParams, rootStoragePath))
            {
                AcquisitionTask = Task.Run(() =>
                {
                    // Runs the full blocking sequence on a thread-pool thread; its exceptions stay
                    // in the task and surface later from WaitOnPreviousAcquisition.
                    LastAsyncAcquisitionResult = AcquireImageSync(acqParams, rootStoragePath, prepareGenericAcquisitionSettings, createCameraAcquisitionMode, prepareCameraContext, doAcquireImage);
                });
                waitOnFirstFraction.Wait();
            }
        }

        private Task WaitForFirstFractionFileAsync(ICameraAcqParams acqParams, string rootStoragePath)
        {
            // The cast requires the parameters to also implement IFractionatingParams; the folder
            // is created first because a FileSystemWatcher needs an existing directory.
            var path = Path.Combine(rootStoragePath, ((IFractionatingParams)acqParams).FractionStorageParameters.Path);
            Directory.CreateDirectory(path);
            var watching = new ManualResetEventSlim(false);
            var waitTask = Task.Run(() =>
            {
                try
                {
                    // The wait is bounded by the exposure time plus SaveFractionsTimeout.
                    WaitForFirstFractionFileCreated(path, TimeSpan.FromSeconds(acqParams.Exposure.ExposureTime) + SaveFractionsTimeout, watching);
                }
                finally
                {
                    // Set again in finally so the caller's wait below ends even if creating the
                    // watcher throws.
                    watching.Set();
                }
            });
            // Returns only once the watcher raises events, so no creation event can be missed.
            watching.Wait();
            return waitTask;
        }

        private RawImageResult AcquireImageSync(IBioQuantumAcqParams acqParams, string rootStoragePath,
           Action<IBioQuantumAcqParams> prepareGenericAcquisitionSettings,
            Func<CapAcquisitionMode, Core.Shared.Utilities.Interfaces.IDisposable<ICapCameraAcquisitionMode>> createCameraAcquisitionMode,
            Func<ICapCameraAcquisitionMode, IBioQuantumAcqParams, Core.Shared.Utilities.Interfaces.IDisposable<IGatanDirectDetectionCameraContext>> prepareCameraContext,
            Func<ICapCameraAcquisitionMode, IGatanDirectDetectionCameraContext, RawImageResult> doAcquireImage)
        {
            // The caller's setup runs before the acquisition mode and context are created; both
            // are disposed when this method ends, the context first.
            prepareGenericAcquisitionSettings(acqParams);
            using (var cameraAcqMode = createCameraAcquisitionMode(acqParams.GetCapAcquisitionMode(false)))
            using (var context = prepareCameraContext(cameraAcqMode.Object, acqParams))
            {
                // When fractions are saved, the fractionation type is checked against the
                // detector, and the fraction file format becomes TIFF unless the configuration
                // overrides it.
                if (acqParams.Readout.IntermediateImages)
                {
                    Revisor.VerifyFractionationType(CameraDetector, acqParams.FractionationType, CameraDetector.CameraType.ToString());
                    acqParams.FractionStorageParameters.FileFormat = PlatformAccess.ConfigHelper.CheckOverrideFractionFileFormatFromConfig(ImageFileFormat.Tiff);
                }
                var attempt = 0;
                RawImageResult result;
                while (true)
                {
                    try
                    {
                        ++attempt;
                        // RecodeWhenNeeded runs inside the try, so the loop is left only after
                        // both the acquisition and the conversion succeed.
                        result = doAcquireImage(cameraAcqMode.Object, context.Object);
                        RecodeWhenNeeded(result);
                        break;
                    }
                    catch (COMException softwareException)
                    {
                        // Only COMExceptions are retried: with the default 3 attempts and 30 s
                        // interval, two failures cost 60 s of sleep and the third throws an
                        // AcquisitionException wrapping the COM error. Any other exception leaves
                        // at once.
                        if (attempt == MaxAcquisitionAttempts)
                        {
                            var message = $"Error while acquiring CCD image ({softwareException.Message}).";
                            throw new AcquisitionException(message, softwareException);
                        }

                        Log.Developer2.Information(nameof(AcquireImage),
                            string.Format("Camera is offline, retry connection in {0} ms.", IntervalBetweenAcquisitionAttempts.TotalMilliseconds));
                        Thread.Sleep(IntervalBetweenAcquisitionAttempts);
                    }
                }

                // The fraction files are listed from disk after the acquisition, so the set holds
                // whatever the camera wrote into the storage folder.
                if (BioQuantumRawImageSet.CanCreateBioQuantumRawImageSet(acqParams))
                {
                    var imageSetCreationResult = BioQuantumRawImageSet.Create(rootStoragePath, acqParams, PlatformAccess.FileSystemProvider, BioQuantumCameraDetectorType.Direct);
                    if (imageSetCreationResult.IsSuccess)
                    {
                        // A null result still lets the set be built and offloaded; only attaching
                        // it is skipped.
                        if (result != null)
                        {
                            result.RawImageSet = imageSetCreationResult.Value;
                        }

                        // Offload jobs get paths relative to the storage root; a scheduling error
                        // becomes an AcquisitionException thrown from here, after the image was
                        // already acquired.
                        if (!imageSetCreationResult.Value.IsEmpty() && ShouldBeOffloadedToDMP(acqParams.FractionStorageParameters))
                        {
                            ScheduleOffloadJobsViaCOS(acqParams, imageSetCreationResult.Value.AbsoluteFileNames.Select(x => GetRelativeFileName(x, rootStoragePath)));
                        }
                    }
                    else
                    {
                        // A set that cannot be built is only logged, and the result is returned
                        // without a RawImageSet.
                        Log.Developer1.Warning($"Can not create BioQuantumRawImageSet: {imageSetCreationResult.Error}.");
                    }
                }

                context.Dispose();
                return result;
            }
        }

        /// <summary>
        /// Replaces a 32-bit unsigned image with its unsigned 16-bit conversion and disposes the
        /// original; any other encoding or depth, and a null result, is left as it is.
        /// </summary>
        private static void RecodeWhenNeeded(RawImageResult result)
        {
            if (result == null)
            {
                return;
            }

            if (result.RawImage.Descriptor.Encoding != Rendario.Imaging.RawImage.Encoding.Unsigned || result.RawImage.Descriptor.Bits != 32)
            {
                return;
            }

            using (var original = result.RawImage)
            {
                result.RawImage = original.ConvertUnsignedIntToUnsignedShort();
            }
        }

        /// <summary>
        /// Runs on the background waiter task: it arms a watcher on the fraction folder, sets
        /// watching once events are enabled, then waits up to timeout for a created file ending in
        /// .mrc or .tif in any case. A timeout is only logged, never thrown, so the caller resumes
        /// either way.
        /// </summary>
        private static void WaitForFirstFractionFileCreated(string path, TimeSpan timeout, ManualResetEventSlim watching)
        {
            using (var fsw = GetWatchForFractionFileCreated(path))
            using (var firstFractionCreated = new AutoResetEvent(false))
            {
                fsw.Created += eventHandler;
                fsw.EnableRaisingEvents = true;
                watching.Set();
                if (!firstFractionCreated.WaitOne(timeout))
                {
                    Log.Developer2.Information(nameof(AcquireImage), File.Exists(path)
                        ? $"The fractions are saved on disk but no creation event was received (\"{path}\")"
                        : $"The fractions are not saved on disk within the specified time-out (\"{path}\")");
                }

                // The handler is detached before the event and the watcher are disposed at the end
                // of the using blocks.
                fsw.Created -= eventHandler;

                void eventHandler(object sender, FileSystemEventArgs e)
                {
                    if (e.ChangeType != WatcherChangeTypes.Created)
                    {
                        return;
                    }
                    if (e.FullPath.EndsWith(".mrc", StringComparison.OrdinalIgnoreCase) ||
                        e.FullPath.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                    {
                        firstFractionCreated.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Removes every occurrence of the root path, then leading backslashes; for example,
        /// C:\Data\Frames\a-1.tif with root C:\Data gives Frames\a-1.tif.
        /// </summary>
        private static string GetRelativeFileName(string fullFileName, string absolutePart)
        {
            return fullFileName.Replace(absolutePart, string.Empty).TrimStart('\\');
        }

        /// <summary>
        /// Watches the folder itself but not its subfolders; FileName in the notify filter is what
        /// lets file creations raise Created.
        /// </summary>
        private static FileSystemWatcher GetWatchForFractionFileCreated(string path)
        {
            var fsw = new FileSystemWatcher
            {
                Path = path,
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess
            };
            return fsw;
        }

        /// <summary>
        /// True only for DMP storage parameters that ask for registration and whose file format the
        /// offload service accepts.
        /// </summary>
        private static bool ShouldBeOffloadedToDMP(IImageStorageParameters fractionStorageParameters)
        {
            var result = fractionStorageParameters as IDMPImageStorageParameters;
            return result != null && result.RegisterAtDMP && CameraOffloadServiceWrapper.SupportedByDMP(fractionStorageParameters.FileFormat);
        }

        private void ScheduleOffloadJobsViaCOS(IBioQuantumAcqParams acqParams, IEnumerable<string> files)
        {
            try
            {
                CameraOffloadServiceWrapper.OffloadGatanFiles((IDMPImageStorageParameters)acqParams.FractionStorageParameters, acqParams.CameraDetector.Name, CameraOffloadServiceWrapper.GetAcquisitionId(DateTime.Now), files);
            }
            catch (Exception ex)
            {
                // The original exception is logged by message only and is not attached to the
                // AcquisitionException thrown next.
                Log.Developer2.Information(nameof(ScheduleOffloadJobsViaCOS), ex.Message);
                throw new AcquisitionException($"Fail when Scheduling Offload Job - {ex.Message}");
            }
        }

        private void ThrowWhenPreviousDMPOffloadJobFailed(IFractionatingParams acqParams)
        {
            // Checks only when fractions are registered at DMP, keyed by the acquisition run id.
            if (acqParams.FractionStorageParameters is IDMPImageStorageParameters fractionStorageParameters && fractionStorageParameters.RegisterAtDMP)
            {
                CameraOffloadServiceWrapper.ThrowWhenPreviousOffloadJobFailed(fractionStorageParameters.AcquisitionRunId);
            }
        }
    }
}
