using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using StorageServerWrapper.Shared.Interfaces;

namespace StorageServerWrapper.Shared.Utilities
{
    /// <summary>
    /// Class to extend the storage server client usability
    /// </summary>
    public static class StorageServerClientExtensions
    {
        /// <summary>
        /// Connect to the Storage Server
        /// <para>Too many instance of <see cref="IStorageServerClient"/> will break the storage server, always use the Thread-Safe Singleton <see cref="BaseAccessPoint{T1,T2}.Instance"/></para>
        /// </summary>
        /// <param name="storageServerClient"></param>
        /// <param name="connectionTimeout"></param>
        /// <exception cref="AcquisitionException"></exception>
        public static IStorageServerClient ConnectToStorageServer(this IStorageServerClient storageServerClient, TimeSpan connectionTimeout)
        {
            // A client that reports connected may still hold a dead link, so it is probed before
            // being reused.
            if (storageServerClient.IsConnected)
            {
                if (storageServerClient.SanityCheckConnection())
                {
                    return storageServerClient;
                }
                else
                {
                    // The stale connection is closed first, so the Connect below starts from a
                    // disconnected client.
                    storageServerClient.Disconnect();
                }
            }

            bool connectionEstablished;

            try
            {
                connectionEstablished = storageServerClient.Connect(connectionTimeout);
            }
            catch (Exception exception)
            {
                // Both a thrown error and a false result from Connect end as the same
                // AcquisitionException, so callers see a single failure type.
                throw new AcquisitionException("There is no connection with the storage server", exception);
            }

            if (connectionEstablished == false)
            {
                throw new AcquisitionException("There is no connection with the storage server");
            }

            return storageServerClient;
        }

        /// <summary>
        /// Checks the offloading destination for free space
        /// </summary>
        /// <param name="storageServerClient">Instance of <see cref="IStorageServerClient"/></param>
        /// <param name="acqParams"><see cref="IFalconECAcqParams"/></param>
        /// <exception cref="AcquisitionException"></exception>
        public static IStorageServerClient CheckOffloadStorageFreeSpace(this IStorageServerClient storageServerClient, IFalconECAcqParams acqParams)
        {
            bool enoughStorageSpace;

            try
            {
                // The required size is computed lazily inside the delegate, so any error from
                // FractionatingUtil is also caught below and reported as a free-space failure.
                enoughStorageSpace = storageServerClient.IsThereEnoughStorageSpace(() => (ulong)FractionatingUtil.NeededStorageSpace(acqParams, 2));
            }
            catch (Exception exception)
            {
                throw new AcquisitionException("There is not enough free space on the storage server", exception);
            }

            if (enoughStorageSpace == false)
            {
                // Reached when the server answers but reports less space than required.
                throw new AcquisitionException("The number of scheduled jobs doesn't fit in the available disk space on the storage server");
            }

            return storageServerClient;
        }

        /// <summary>
        /// Schedule an offload job at the storage server to move fractions
        /// </summary>
        /// <param name="storageServerClient">Instance of <see cref="IStorageServerClient"/></param>
        /// <param name="acquisitionId">Acquisition id as string</param>
        /// <param name="acqParams"><see cref="IFalconECAcqParams"/></param>
        /// <exception cref="AcquisitionException"></exception>
        public static IStorageServerClient ScheduleOffloadJob(this IStorageServerClient storageServerClient, string acquisitionId, IFalconECAcqParams acqParams)
        {
            try
            {
                // The same params object is passed twice because it serves as both the camera
                // params and the fractionating params.
                storageServerClient.ScheduleOffloadingImages(acquisitionId, acqParams, acqParams);
            }
            catch (Exception exception)
            {
                throw new AcquisitionException("Can not schedule offload job at storage server", exception);
            }

            return storageServerClient;
        }

        /// <summary>
        /// Is there enough storage space to store fractions
        /// </summary>
        /// <param name="storageServerClient">Instance of <see cref="IStorageServerClient"/></param>
        /// <param name="minimumRequiredStorageSpaceFunc">Function delegate to calculate the minimum required storage space</param>
        public static bool IsThereEnoughStorageSpace(this IStorageServerClient storageServerClient, Func<ulong> minimumRequiredStorageSpaceFunc)
        {
            // Equal values count as enough, so free space exactly matching the requirement passes.
            return storageServerClient.GetAvailableStorageSpace() >= minimumRequiredStorageSpaceFunc.Invoke();
        }

        /// <summary>
        /// Schedule an offload job at storage server
        /// </summary>
        /// <param name="storageServerClient">Instance of <see cref="IStorageServerClient"/></param>
        /// <param name="acquisitionId">Acquisition id as string</param>
        /// <param name="acqParams"><see cref="ICameraAcqParams"/></param>
        /// <param name="fracAcqParams"><see cref="IFractionatingParams"></see></param>
        public static void ScheduleOffloadingImages(this IStorageServerClient storageServerClient, string acquisitionId, ICameraAcqParams acqParams, IFractionatingParams fracAcqParams)
        {
            string fileName = FractionatingUtil.GetOffloadJobFileName(fracAcqParams, acquisitionId);

            storageServerClient.ScheduleJob(acquisitionId, acqParams.CameraDetector.Name, fileName);
        }

        /// <summary>
        /// Asking for free space is used as a cheap round trip; any exception means the link is
        /// treated as broken.
        /// </summary>
        private static bool SanityCheckConnection(this IStorageServerClient storageServerClient)
        {
            try
            {
                storageServerClient.GetAvailableStorageSpace();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
