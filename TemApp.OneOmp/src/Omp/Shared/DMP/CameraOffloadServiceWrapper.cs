/*
 * Builds and starts camera offload jobs through a scheduler taken from AccessPoint, for TFS
 * acquisition data, EER gain reference files and Gatan files, and keeps track of jobs that fail.
 * Each scheduling method turns the storage parameters into a StartCameraOffloadJobParameters and
 * attaches a continuation, HandleCompletedTask. That continuation logs a faulted or unsuccessfully
 * finished job and writes a failure description into one shared OffloadError under a lock. The
 * acquisition flow later calls ThrowWhenPreviousOffloadJobFailed with its run id to turn that
 * stored failure into an AcquisitionException. Gain reference registration is chained after the
 * fractions job because its absolute path is derived from that finished job.
 */
using System;
using System.Threading.Tasks;
using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using CameraOffloadService.Interfaces.Proxies;
using Core.Shared.Utilities.Generics;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Common.gen.Metadata;
using System.Collections.Generic;
using System.IO;
using IMetadata = Rendario.Common.gen.Metadata.IMetadata;

namespace Omp.Shared.DMP
{
    /// <summary>
    /// The only instance state is the shared failure record, so one wrapper collects the failures
    /// of every job it starts.
    /// </summary>
    public sealed class CameraOffloadServiceWrapper
    {
        #region fields

        /// <summary>
        /// Timestamp pattern for acquisition ids: year, month and day, an underscore, then hours,
        /// minutes, seconds and milliseconds, so ids sort in time order as text.
        /// </summary>
        private const string DateTimeFormat = "yyyyMMdd_HHmmssfff";
        /// <summary>
        /// Metadata key template filled with the camera id, e.g. camera id Cam1 gives
        /// Detectors[Cam1].EerGainReference.
        /// </summary>
        private const string EerGainReferenceKey = "Detectors[{0}].EerGainReference";

        private static readonly LogMessage Log = new LogMessage("TemAppCommon.OMP", typeof(CameraOffloadServiceWrapper));

        /// <summary>
        /// Job continuations on pool threads write this record and
        /// ThrowWhenPreviousOffloadJobFailed reads it, so every access locks on this instance. It
        /// holds only the latest failure, and a later failure overwrites an earlier one.
        /// </summary>
        private OffloadError LastOffloadError { get; } = new OffloadError();

        #endregion

        #region properties

        /// <summary>
        /// Get the camera offload job scheduler (COS)
        /// </summary>
        private static ICameraOffloadJobScheduler CameraOffloadJobScheduler
        {
            get
            {
                // The scheduler is resolved on every access rather than cached. Each scheduling
                // call therefore throws synchronously, before any task exists, when no scheduler
                // is registered.
                var cameraOffloadJobScheduler = AccessPoint<ICameraOffloadJobScheduler>.Instance;

                if (cameraOffloadJobScheduler == null)
                {
                    throw new InvalidOperationException("You need to provide a CameraOffloadJobScheduler instance in your application bootstrapper.");
                }

                return cameraOffloadJobScheduler;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Generates a valid acquisition id with a fixed prefix "TEMApps_" and a timestamp
        /// </summary>
        /// <param name="acquisitionDateTime"></param>
        /// <returns></returns>
        public static string GetAcquisitionId(DateTime acquisitionDateTime)
        {
            // The result is the TEMApps_ prefix followed by the 18-character timestamp: 8 date
            // digits, the underscore and 9 time digits.
            return string.Format("TEMApps_{0}", acquisitionDateTime.ToString(DateTimeFormat));
        }

        /// <summary>
        /// Returns true if DMP supports the specified ImageFileFormat, otherwise false
        /// </summary>
        /// <param name="imageFileFormat"></param>
        /// <returns></returns>
        public static bool SupportedByDMP(ImageFileFormat imageFileFormat)
        {
            // Only Mrc and Mrce count as supported, and every other format returns false.
            return imageFileFormat == ImageFileFormat.Mrc || imageFileFormat == ImageFileFormat.Mrce;
        }

        /// <summary>
        /// Schedule an offload job for the serializer task during acquisition where the required storage space is known
        /// </summary>
        /// <param name="dmpImageStorageParameters"></param>
        /// <param name="cameraId"></param>
        /// <param name="acquisitionId"></param>
        /// <param name="requiredStorageSpaceInBytes"></param>
        /// <param name="targetRelativeFileName"></param>
        /// <param name="eer"></param>
        /// <param name="connectionRetryTimeout"></param>
        /// <returns></returns>
        public Task<CameraOffloadJobModel> ScheduleTFSOffloadJob(IDMPImageStorageParameters dmpImageStorageParameters, string cameraId, string acquisitionId, long requiredStorageSpaceInBytes, string targetRelativeFileName, bool eer, TimeSpan connectionRetryTimeout)
        {
            // The eer flag only selects the image type. That type also makes GetFailDescription
            // point failure messages at the storage server.
            AcquisitionImageType acquisitionImageType = eer ? AcquisitionImageType.Source_TFS_EER : AcquisitionImageType.Source_TFS;

            // No source file is passed, so the job carries only the target relative name and the
            // required size. The continuation reports failures with an empty location and forGatan
            // false. If the scheduling task faulted, it hands the caller null.
            return CameraOffloadJobScheduler.StartCameraOffloadJobAsync(CreateStartCameraOffloadJobParameters(dmpImageStorageParameters, cameraId, acquisitionId, requiredStorageSpaceInBytes, null, targetRelativeFileName, acquisitionImageType), true, connectionRetryTimeout)
                .ContinueWith(task => HandleCompletedTask(task, dmpImageStorageParameters.AcquisitionRunId, acquisitionId, acquisitionImageType, string.Empty, false));
        }

        /// <summary>
        /// Checks if there is an eer gain reference metadata key with a correspondenting value
        /// </summary>
        /// <param name="cameraId"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public static (bool eerGainReferenceFileProvided, string eergainReferenceFile) IsEerGainReferenceFileProvided(string cameraId, IMetadata metadata)
        {
            try
            {
                // The key is built per camera, so a gain reference stored for another camera is
                // not found. Any exception, for instance from a null metadata object, is swallowed
                // by the empty catch and treated as not provided.
                var eerGainReferenceMetadataKey = metadata.CustomProperties.Find(string.Format(EerGainReferenceKey, cameraId));

                if (eerGainReferenceMetadataKey != null)
                {
                    var eerGainReferenceFileName = eerGainReferenceMetadataKey.Value as string;
                    // Values that are not strings, or are empty strings, fall through to the
                    // not-provided result.
                    if (eerGainReferenceFileName != null && !string.IsNullOrEmpty(eerGainReferenceFileName))
                    {
                        return (true, eerGainReferenceFileName);
                    }
                }
            }
            catch { }

            // Reached when the key is missing, the value is unusable, or the lookup threw.
            return (false, string.Empty);
        }

        /// <summary>
        /// Schedule an offload job for an eer gain reference file, if there is an eer gain reference file is provided otherwise returns null
        /// </summary>
        /// <param name="dmpImageStorageParameters"></param>
        /// <param name="cameraId"></param>
        /// <param name="acquisitionId"></param>
        /// <param name="fractionsOffloadTask"></param>
        /// <param name="relativeEerGainReferenceFileName"></param>
        /// <returns></returns>
        public Task<CameraOffloadJobModel> RegisterEerGainReferenceFile(IDMPImageStorageParameters dmpImageStorageParameters, string cameraId, string acquisitionId, Task<CameraOffloadJobModel> fractionsOffloadTask, string relativeEerGainReferenceFileName)
        {
            // When DMP registration is off, no job is started and the task completes at once with
            // null, without waiting for the fractions task.
            if (!dmpImageStorageParameters.RegisterAtDMP)
            {
                return Task.FromResult<CameraOffloadJobModel>(null);
            }

            // Registration needs the absolute location of the finished fractions job, so it runs
            // as a continuation. Unwrap returns the inner registration task, so callers await the
            // registration job itself rather than the task that starts it.
            return fractionsOffloadTask.ContinueWith(task =>
            {
                // IsFaulted and IsCanceled are tested first so task.Result is never read on a
                // failed task. A fractions job that does not end in Completed skips registration
                // and yields null, and this continuation records no failure of its own.
                if (task.IsFaulted || task.IsCanceled || task.Result == null || task.Result.Status != CameraOffloadJobStatus.Completed)
                {
                    return Task.FromResult<CameraOffloadJobModel>(null);
                }

                var fractionsOffloadJob = task.Result;
                // The relative part is stripped from the absolute location. For example, absolute
                // D:\Data\Run1\frames.eer with relative Run1\frames.eer leaves D:\Data\ as the
                // root.
                var rootStoragePath = GetRootStoragePath(fractionsOffloadJob);

                // Alternate separators become the platform separator, so the relative name has the
                // same form as the root and as the path sent to the scheduler. On Windows,
                // gain/ref.gain becomes gain\ref.gain.
                relativeEerGainReferenceFileName = relativeEerGainReferenceFileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                // Continuing the example, the root D:\Data\ and gain\ref.gain combine to
                // D:\Data\gain\ref.gain.
                var absoluteEerGainReferenceFileName = Path.Combine(rootStoragePath, relativeEerGainReferenceFileName);

                // The gain reference is registered under the same camera and acquisition id as the
                // fractions, with the GainReference image type.
                return RegisterFile(dmpImageStorageParameters, cameraId, acquisitionId, AcquisitionImageType.GainReference, relativeEerGainReferenceFileName, absoluteEerGainReferenceFileName);

            }).Unwrap();
        }

        /// <summary>
        ///  Schedule a new registration or offload job for a specific acquisition id
        /// </summary>
        /// <param name="dmpImageStorageParameters"></param>
        /// <param name="cameraId"></param>
        /// <param name="acquisitionId"></param>
        /// <param name="acquisitionImageType"></param>
        /// <param name="relativeFileName"></param>
        /// <param name="absoluteFileName"></param>
        /// <param name="forGatan"></param>
        /// <returns></returns>
        public Task<CameraOffloadJobModel> RegisterFile(IDMPImageStorageParameters dmpImageStorageParameters, string cameraId, string acquisitionId, AcquisitionImageType acquisitionImageType, string relativeFileName, string absoluteFileName, bool forGatan = false)
        {
            // This uses the Register action with size zero. The absolute file becomes the job
            // source and the relative name its target, and the relative name is also the location
            // quoted in a failure message.
            return CameraOffloadJobScheduler.StartCameraOffloadJobAsync(CreateStartCameraOffloadJobParameters(dmpImageStorageParameters, cameraId, acquisitionId, 0, absoluteFileName, relativeFileName, acquisitionImageType, CameraOffloadJobAction.Register), false, default)
                .ContinueWith(registerTask => HandleCompletedTask(registerTask, dmpImageStorageParameters.AcquisitionRunId, acquisitionId, acquisitionImageType, relativeFileName, forGatan));
        }

        /// <summary>
        /// Schedule Gatan offload jobs
        /// </summary>
        /// <param name="dmpImageStorageParameters"></param>
        /// <param name="cameraId"></param>
        /// <param name="acquisitionId"></param>
        /// <param name="sourceFiles"></param>
        /// <returns>Launched task(s)</returns>
        public Task<CameraOffloadJobModel[]> OffloadGatanFiles(IDMPImageStorageParameters dmpImageStorageParameters, string cameraId, string acquisitionId, IEnumerable<string> sourceFiles)
        {
            var tasks = new List<Task<CameraOffloadJobModel>>();

            // Files are classified one by one. An unsupported file is only logged, and a supported
            // file marked SkipFile starts no job, so neither adds a task.
            foreach (var absoluteTiffFileName in sourceFiles)
            {
                var (isSupportedGatanFile, offloadJobParams) = GatanUtils.IsSupportedGatanFile(absoluteTiffFileName, dmpImageStorageParameters);

                if (isSupportedGatanFile)
                {
                    if (!offloadJobParams.SkipFile)
                    {
                        tasks.Add(ScheduleOffloadJob(dmpImageStorageParameters, cameraId, acquisitionId, offloadJobParams.Source, offloadJobParams.Target, offloadJobParams.AcquisitionImageType, offloadJobParams.OffloadAction));
                    }
                }
                else
                {
                    Log.Developer2.Warning($"Can not handle {absoluteTiffFileName}");
                }
            }

            // With no scheduled jobs this completes immediately with an empty array. A job whose
            // scheduling task faulted contributes a null entry instead of faulting the whole
            // result, because HandleCompletedTask turns that fault into a recorded failure.
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Register an offload failed indication
        /// </summary>
        /// <param name="acquisitionRunId"></param>
        /// <param name="acquisitionImageType"></param>
        /// <param name="location"></param>
        /// <param name="forGatan"></param>
        public void OffloadFailed(string acquisitionRunId, AcquisitionImageType acquisitionImageType, string location, bool forGatan = false)
        {
            // All three fields are set together under the lock, so a reader never sees a failure
            // flag paired with another failure's run id or message.
            lock (LastOffloadError)
            {
                LastOffloadError.Failed = true;
                LastOffloadError.AcquisitionRunId = acquisitionRunId;
                LastOffloadError.FailDescription = GetFailDescription(forGatan, acquisitionImageType, location);
            }
        }

        /// <summary>
        /// Throws an acquisition exception when a previous offload job failed
        /// </summary>
        /// <param name="acquisitionRunId"></param>
        /// <exception cref="Rendario.Applications.Common.Omp.Interface.AcquisitionException"></exception>
        public void ThrowWhenPreviousOffloadJobFailed(string acquisitionRunId)
        {
            string failDescription;

            lock (LastOffloadError)
            {
                // A failure recorded for a different run is discarded here rather than kept for
                // its own run, because the record is reset on every call.
                if (!LastOffloadError.Failed || LastOffloadError.AcquisitionRunId != acquisitionRunId)
                {
                    LastOffloadError.Reset();
                    return;
                }

                // The description is copied before Reset clears it, and the exception is thrown
                // after the lock is left, so each failure is reported at most once.
                failDescription = LastOffloadError.FailDescription;

                LastOffloadError.Reset();
            }

            throw new AcquisitionException(failDescription);
        }

        /// <summary>
        /// Get the fail offload file description by datatype
        /// </summary>
        /// <param name="forGatan"></param>
        /// <param name="acquisitionImageType"></param>
        /// <param name="location"></param>
        /// <returns></returns>
        public static string GetFailDescription(bool forGatan, AcquisitionImageType acquisitionImageType, string location)
        {
            // A non-empty location gets a leading space and parentheses, e.g. frames.tiff becomes
            // a space followed by (frames.tiff), so it can be appended directly after the image
            // type.
            if (!string.IsNullOrEmpty(location))
            {
                location = $" ({location})";
            }

            // The Gatan check comes first, so a Gatan failure always mentions the Gatan PC
            // whatever its image type.
            if (forGatan)
            {
                return $"Offloading {acquisitionImageType.ToDescriptionString()}{location} failed, check the connection with the Gatan PC.";
            }

            // Both TFS source types leave the location out and point at the storage server
            // instead.
            if (acquisitionImageType == AcquisitionImageType.Source_TFS || acquisitionImageType == AcquisitionImageType.Source_TFS_EER)
            {
                return $"Offloading {acquisitionImageType.ToDescriptionString()} failed, check the connection with the storage server.";
            }

            return $"Offloading {acquisitionImageType.ToDescriptionString()}{location} failed.";
        }

        #endregion

        #region private methods

        /// <summary>
        /// Schedule an offload job for a specific acquisition id
        /// </summary>
        /// <param name="dmpImageStorageParameters"></param>
        /// <param name="cameraId"></param>
        /// <param name="acquisitionId"></param>
        /// <param name="sourceRelativeFileName"></param>
        /// <param name="targetRelativeFileName"></param>
        /// <param name="acquisitionImageType"></param>
        /// <param name="offloadAction"></param>
        /// <returns></returns>
        private Task<CameraOffloadJobModel> ScheduleOffloadJob(IDMPImageStorageParameters dmpImageStorageParameters, string cameraId, string acquisitionId, string sourceRelativeFileName, string targetRelativeFileName, AcquisitionImageType acquisitionImageType, CameraOffloadJobAction offloadAction)
        {
            // Only the Gatan path uses this method. The location in a failure message is the
            // source name, and forGatan is always true.
            return CameraOffloadJobScheduler.StartCameraOffloadJobAsync(CreateStartCameraOffloadJobParameters(dmpImageStorageParameters, cameraId, acquisitionId, 0, sourceRelativeFileName, targetRelativeFileName, acquisitionImageType, offloadAction), false, default)
                .ContinueWith(task => HandleCompletedTask(task, dmpImageStorageParameters.AcquisitionRunId, acquisitionId, acquisitionImageType, sourceRelativeFileName, true));
        }

        /// <summary>
        /// The run id and the RegisterAtDMP flag come from the storage parameters, and the action
        /// defaults to CopyAndSave when the caller passes none.
        /// </summary>
        private static StartCameraOffloadJobParameters CreateStartCameraOffloadJobParameters(IDMPImageStorageParameters dmpImageStorageParameters, string cameraId, string acquisitionId, long requiredStorageSpaceInBytes, string source, string targetRelativeFileName, AcquisitionImageType acquisitionImageType, CameraOffloadJobAction offloadAction = CameraOffloadJobAction.CopyAndSave)
        {
            return new StartCameraOffloadJobParameters
            {
                RegisterAtDMP = dmpImageStorageParameters.RegisterAtDMP,
                AcquisitionRunId = dmpImageStorageParameters.AcquisitionRunId,
                AcquisitionId = acquisitionId,
                CameraId = cameraId,
                AcquisitionImageType = acquisitionImageType,
                Source = source,
                RelativeLocation = targetRelativeFileName,
                SizeInBytes = requiredStorageSpaceInBytes,
                OffloadAction = offloadAction
            };
        }

        /// <summary>
        /// Handle completed task result
        /// </summary>
        /// <param name="task"></param>
        /// <param name="acquisitionRunId"></param>
        /// <param name="acquisitionId"></param>
        /// <param name="acquisitionImageType"></param>
        /// <param name="location"></param>
        /// <param name="forGatan"></param>
        /// <returns></returns>
        private CameraOffloadJobModel HandleCompletedTask(Task<CameraOffloadJobModel> task, string acquisitionRunId, string acquisitionId, AcquisitionImageType acquisitionImageType, string location, bool forGatan)
        {
            // A faulted scheduling call is logged with its exception and recorded as the latest
            // failure. It then becomes a null result so the continuation itself does not fault.
            if (task.IsFaulted)
            {
                Log.Developer1.Error($"OffloadJob for {acquisitionId} failed.{Environment.NewLine}{task.Exception}");

                OffloadFailed(acquisitionRunId, acquisitionImageType, location, forGatan);
                return null;
            }

            // A job counts as failed only when it reports completion, its status is not Completed
            // and it was not offloaded. Such a job is recorded as failed but its model is still
            // returned, and a job still running is passed through unchanged.
            if (task.Result.IsCompleted && task.Result.Status != CameraOffloadJobStatus.Completed && !task.Result.Offloaded)
            {
                Log.Developer1.Error($"OffloadJob status for {acquisitionId} is {task.Result.Status}, check COS logging.");

                OffloadFailed(acquisitionRunId, acquisitionImageType, location, forGatan);
            }

            return task.Result;
        }

        /// <summary>
        /// Get root storage path
        /// </summary>
        /// <param name="fractionsOffloadJob"></param>
        /// <returns></returns>
        private static string GetRootStoragePath(CameraOffloadJobModel fractionsOffloadJob)
        {
            // Replace removes every occurrence of the relative part, not only a trailing one.
            return fractionsOffloadJob.AbsoluteAcquisitionFileLocation.Replace(fractionsOffloadJob.RelativeAcquisitionFileLocation, string.Empty);
        }

        #endregion
    }
}
