/*
 * Copies camera offload job state onto existing instances and projects a job into the smaller
 * acquisition file model. The job-to-job UpdateWith overwrites every settable property of the
 * target and returns it. The second UpdateWith overwrites only the seven properties that the file
 * model shares with a job. ToAcquisitionFileModel builds a new file model through that second
 * overload. Every method here mutates and returns the instance it is called on, so calls can be
 * chained.
 */
using CameraOffloadService.Interfaces.CameraOffloadJob;
using CameraOffloadService.Interfaces.MetadataJob;
using System;
using System.Linq;

namespace CameraOffloadService.Interfaces.Extensions
{
    /// <summary>
    /// Provides extension methods targeting Camera Offload Job
    /// </summary>
    public static class CameraOffloadJobExtensions
    {
        /// <summary>
        /// Updates instance values with the values on another instance
        /// </summary>
        /// <param name="cameraOffloadJobModel">Target instance</param>
        /// <param name="otherCameraOffloadJobModel">Other instance</param>
        /// <returns>Updated reference to target instance</returns>
        public static CameraOffloadJobModel UpdateWith(this CameraOffloadJobModel cameraOffloadJobModel, CameraOffloadJobModel otherCameraOffloadJobModel)
        {
            // No argument is checked for null; a null target or source throws here.
            cameraOffloadJobModel.AcquisitionRunId = otherCameraOffloadJobModel.AcquisitionRunId;
            cameraOffloadJobModel.CameraOffloadJobId = otherCameraOffloadJobModel.CameraOffloadJobId;
            cameraOffloadJobModel.AcquisitionId = otherCameraOffloadJobModel.AcquisitionId;
            cameraOffloadJobModel.AcquisitionImageType = otherCameraOffloadJobModel.AcquisitionImageType;
            cameraOffloadJobModel.Status = otherCameraOffloadJobModel.Status;
            cameraOffloadJobModel.CameraId = otherCameraOffloadJobModel.CameraId;
            cameraOffloadJobModel.Source = otherCameraOffloadJobModel.Source;
            cameraOffloadJobModel.RelativeAcquisitionFileLocation = otherCameraOffloadJobModel.RelativeAcquisitionFileLocation;
            cameraOffloadJobModel.AbsoluteAcquisitionFileLocation = otherCameraOffloadJobModel.AbsoluteAcquisitionFileLocation;
            cameraOffloadJobModel.AcquisitionFileId = otherCameraOffloadJobModel.AcquisitionFileId;
            cameraOffloadJobModel.SizeInBytes = otherCameraOffloadJobModel.SizeInBytes;
            cameraOffloadJobModel.RegisterAtDMP = otherCameraOffloadJobModel.RegisterAtDMP;
            // ToArray gives the target its own array, so later changes to the source's array do
            // not show in the target, but the PropertyValue objects inside are still shared. A
            // null source array becomes an empty array, which keeps the target's non-null default.
            cameraOffloadJobModel.Metadata = otherCameraOffloadJobModel.Metadata?.ToArray() ?? Array.Empty<PropertyValue>();
            cameraOffloadJobModel.TotalBytesToOffload = otherCameraOffloadJobModel.TotalBytesToOffload;
            cameraOffloadJobModel.BytesOffloaded = otherCameraOffloadJobModel.BytesOffloaded;
            cameraOffloadJobModel.OffloadAction = otherCameraOffloadJobModel.OffloadAction;
            // TimeSpentOffloading is computed from Offloaded, StartedAtUtc and OffloadedAtUtc, and
            // IsCompleted is computed from Status, so copying those properties carries both
            // derived values over. For example, Offloaded true with a start at 10:00:00 and an
            // offload at 10:00:30 gives 30 seconds.
            cameraOffloadJobModel.Offloaded = otherCameraOffloadJobModel.Offloaded;
            cameraOffloadJobModel.ScheduledAtUtc = otherCameraOffloadJobModel.ScheduledAtUtc;
            cameraOffloadJobModel.StartedAtUtc = otherCameraOffloadJobModel.StartedAtUtc;
            cameraOffloadJobModel.OffloadedAtUtc = otherCameraOffloadJobModel.OffloadedAtUtc;
            cameraOffloadJobModel.FinishedAtUtc = otherCameraOffloadJobModel.FinishedAtUtc;
            cameraOffloadJobModel.LastUpdatedAtUtc = otherCameraOffloadJobModel.LastUpdatedAtUtc;
            return cameraOffloadJobModel;
        }
        /// <summary>
        /// Updates instance values with the values on another instance
        /// </summary>
        /// <param name="acquisitionFileModel">Target instance</param>
        /// <param name="cameraOffloadJobModel">Camera offload job model instance</param>
        /// <returns>Updated reference to target instance</returns>
        public static AcquisitionFileModel UpdateWith(this AcquisitionFileModel acquisitionFileModel, CameraOffloadJobModel cameraOffloadJobModel)
        {
            // Only the ids, image type, locations and progress are copied. The job's status, size,
            // metadata and timestamps are not carried into the file model.
            acquisitionFileModel.AcquisitionRunId = cameraOffloadJobModel.AcquisitionRunId;
            acquisitionFileModel.CameraOffloadJobId = cameraOffloadJobModel.CameraOffloadJobId;
            acquisitionFileModel.AcquisitionFileId = cameraOffloadJobModel.AcquisitionFileId;
            acquisitionFileModel.AcquisitionImageType = cameraOffloadJobModel.AcquisitionImageType;
            acquisitionFileModel.AbsoluteAcquisitionFileLocation = cameraOffloadJobModel.AbsoluteAcquisitionFileLocation;
            acquisitionFileModel.RelativeAcquisitionFileLocation = cameraOffloadJobModel.RelativeAcquisitionFileLocation;
            acquisitionFileModel.BytesOffloaded = cameraOffloadJobModel.BytesOffloaded;
            return acquisitionFileModel;
        }
        /// <summary>
        /// Converts instance to acquisition file model
        /// </summary>
        /// <param name="cameraOffloadJobModel">Target camera offload job model instance</param>
        /// <returns>New acquisition file model instance</returns>
        public static AcquisitionFileModel ToAcquisitionFileModel(this CameraOffloadJobModel cameraOffloadJobModel)
        {
            // A fresh file model starts with null strings, Unknown image type and zero bytes. The
            // overload above fills every one of its properties, so none of those defaults survive.
            return new AcquisitionFileModel().UpdateWith(cameraOffloadJobModel);
        }
    }
}
