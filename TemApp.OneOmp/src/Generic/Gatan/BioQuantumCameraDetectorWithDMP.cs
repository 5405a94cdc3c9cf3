/*
 * Extends the BioQuantum detector so that fractionated acquisitions are registered with the camera
 * offload service once the camera reports their data, when their storage parameters ask for it.
 * PrepareOffloadingWithContext takes extra references on the shared acquisition mode and context,
 * subscribes to their events, and records them in PendingOffloads under the file name prefix. A
 * DataAvailable event whose file name contains a pending prefix releases both references and
 * starts a background offload of the matching files. If the context is disposed first, the entry
 * is dropped instead. PendingOffloads is shared by these callbacks and is only read or changed
 * under a lock on itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using GatanDirectDetectionCameraContext = Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext;
using DMPService = Omp.Shared.DMP.CameraOffloadServiceWrapper;

namespace TemApp.OneOmp.Generic.Gatan
{
    public class BioQuantumCameraDetectorWithDMP : BioQuantumCameraDetector
    {
        /// <summary>
        /// Seconds to wait before the single retry that is made when an offload finds no files.
        /// </summary>
        private const int RetryPreDelayInSeconds = 15;
        private DMPService CameraOffloadServiceWrapper =>
            CacheProperty(() => new DMPService());
        /// <summary>
        /// Keyed by FractionStorageParameters.FileNamePrefix. Dictionary.Add throws if another
        /// acquisition is prepared with a prefix that is still pending.
        /// </summary>
        private Dictionary<string, OffloadDetails> PendingOffloads { get; } =
            new Dictionary<string, OffloadDetails>();

        public BioQuantumCameraDetectorWithDMP(
            IDisposeStack disposeStack,
            IPlatformAccess platformAccess,
            IInstrument instrument,
            IIomBioQuantumCameraDetector iomCameraDetector,
            BioQuantumCameraDetectorType bioQuantumCameraDetectorType) :
            base(
                disposeStack,
                platformAccess,
                instrument,
                iomCameraDetector,
                bioQuantumCameraDetectorType)
        {
        }

        public override void PrepareOffloadingWithContext(
            IBioQuantumAcqParams bioQuantumAcqParams,
            ISharedDisposable<ICapCameraAcquisitionMode> sharedCameraAcquisitionMode,
            ISharedDisposable<GatanDirectDetectionCameraContext> sharedContext)
        {
            // Nothing is done for parameters that are not IDMPImageStorageParameters, that don't
            // set RegisterAtDMP, or whose file format the service doesn't support.
            if (!ShouldBeOffloadedToDMP(bioQuantumAcqParams.FractionStorageParameters))
                return;

            // The cast holds because the check above has just confirmed the type. The check runs
            // before any reference is taken or event subscribed, so a throw here leaves nothing to
            // release.
            CameraOffloadServiceWrapper.ThrowWhenPreviousOffloadJobFailed(
                ((IDMPImageStorageParameters)bioQuantumAcqParams.FractionStorageParameters).AcquisitionRunId);

            // Each AddMe is balanced by a Dispose in OnDataAvailable, or, for the mode only, in
            // OnContextDisposed.
            sharedCameraAcquisitionMode.AddMe();
            sharedContext.AddMe();
            SubscribeToEvents(sharedContext);

            lock (PendingOffloads)
            {
                PendingOffloads.Add(
                    bioQuantumAcqParams.FractionStorageParameters.FileNamePrefix,
                    new OffloadDetails
                    {
                        BioQuantumAcqParams = bioQuantumAcqParams,
                        SharedCameraAcquisitionMode = sharedCameraAcquisitionMode,
                        SharedContext = sharedContext
                    });
            }
        }

        private static bool ShouldBeOffloadedToDMP(IImageStorageParameters imageStorageParameters)
        {
            var dmpImageStorageParameters = imageStorageParameters as IDMPImageStorageParameters;
            return dmpImageStorageParameters != null
                   && dmpImageStorageParameters.RegisterAtDMP
                   && DMPService.SupportedByDMP(imageStorageParameters.FileFormat);
        }

        private void SubscribeToEvents(ISharedDisposable<GatanDirectDetectionCameraContext> sharedContext)
        {
            sharedContext.Disposed += OnContextDisposed;
            sharedContext.Object.DataAvailable += OnDataAvailable;
        }

        private void UnSubscribeFromEvents(ISharedDisposable<GatanDirectDetectionCameraContext> sharedContext)
        {
            sharedContext.Disposed -= OnContextDisposed;
            // Once the shared context is disposed its Object is no longer touched, so
            // DataAvailable is only detached from a live context.
            if (!sharedContext.IsDisposed)
                sharedContext.Object.DataAvailable -= OnDataAvailable;
        }

        private void OnDataAvailable(string filename)
        {
            Log.Developer2.Information($"Received 'DataAvailable' event, fileName: {filename}.");
            OffloadDetails offloadDetails;
            lock (PendingOffloads)
            {
                // Matching is by substring, and the first pending prefix found in the file name
                // wins. With prefixes "a" and "ab", a file "ab_001" can match either one,
                // depending on dictionary order.
                var prefix = PendingOffloads.Keys.FirstOrDefault(filename.Contains);
                if (string.IsNullOrEmpty(prefix))
                {
                    Log.Developer1.Warning($"Did not expect Gatan DataAvailable event for {filename}");
                    return;
                }
                offloadDetails = PendingOffloads[prefix];
                // Unsubscribing before the Dispose calls keeps OnContextDisposed from running for
                // this entry. Removing the entry makes a later DataAvailable event for the same
                // prefix log as unexpected.
                UnSubscribeFromEvents(offloadDetails.SharedContext);
                offloadDetails.SharedCameraAcquisitionMode.Dispose();
                offloadDetails.SharedContext.Dispose();
                PendingOffloads.Remove(prefix);
            }
            // The returned task is not awaited. The offload runs on the thread pool after the lock
            // is released, and its failures are only logged.
            OffloadGatanFilesAsync(offloadDetails);
        }

        /// <summary>
        /// Handles a context disposed before its data arrived: only the acquisition mode reference
        /// is released here, and nothing is offloaded.
        /// </summary>
        private void OnContextDisposed(ISharedDisposable<GatanDirectDetectionCameraContext> sharedContext)
        {
            UnSubscribeFromEvents(sharedContext);
            lock (PendingOffloads)
            {
                var entry = PendingOffloads.Values.FirstOrDefault(x => x.SharedContext == sharedContext);
                if (entry == null) return;
                entry.SharedCameraAcquisitionMode.Dispose();
                PendingOffloads.Remove(entry.BioQuantumAcqParams.FractionStorageParameters
                    .FileNamePrefix);
            }
        }

        /// <summary>
        /// Files are searched in RootStoragePath combined with the storage Path, using the pattern
        /// prefix_*extension. For example, prefix "Run1" with extension ".tif" gives "Run1_*.tif".
        /// </summary>
        private Task OffloadGatanFilesAsync(OffloadDetails offloadDetails, bool isRetry = false)
        {
            return Task.Run(() =>
            {
                var runRetryForDataNotAvailable = false;
                var path = string.Empty;
                try
                {
                    path = Path.Combine(RootStoragePath, offloadDetails.BioQuantumAcqParams.FractionStorageParameters.Path);
                    var extension = offloadDetails.BioQuantumAcqParams.FractionStorageParameters.FileFormat.ToFileExtension();
                    var searchPattern = $"{offloadDetails.BioQuantumAcqParams.FractionStorageParameters.FileNamePrefix}_*{extension}";
                    var fullFileNameList =
                        PlatformAccess.FileSystemProvider.GetFilesFromDirectory(path, searchPattern);
                    // The service receives names relative to RootStoragePath, not full paths.
                    var fileNameList = fullFileNameList.Select(x => GetRelativeFileName(x, RootStoragePath)).ToArray();
                    
                    if (!fileNameList.Any())
                    {
                        Log.Developer1.Warning($"No Gatan files found on location: {path}, searchPattern: {searchPattern}, isRetry: {isRetry}.");

                        // Only the first attempt schedules a retry, so an empty folder is searched
                        // at most twice.
                        if (!isRetry)
                            runRetryForDataNotAvailable = true;
                    }
                    else
                    {
                        // Each offload call gets a correlation id derived from the current local
                        // time.
                        var correlationId = DMPService.GetAcquisitionId(DateTime.Now);

                        CameraOffloadServiceWrapper.OffloadGatanFiles(
                            (IDMPImageStorageParameters)offloadDetails.BioQuantumAcqParams.FractionStorageParameters,
                            offloadDetails.BioQuantumAcqParams.CameraDetector.Name,
                            correlationId,
                            fileNameList);
                    }
                }
                catch (Exception exc)
                {
                    Log.Developer1.Error($"Can not offload Gatan files on location: {path}.{Environment.NewLine}{exc}");
                }
                // The retry flag is only set in the no-files branch, so an exception never causes
                // a retry.
                if (runRetryForDataNotAvailable)
                {
                    // The delayed retry is not awaited. After 15 seconds it starts another
                    // Task.Run with isRetry set to true.
                    Task.Delay(TimeSpan.FromSeconds(RetryPreDelayInSeconds)).
                         ContinueWith(x => OffloadGatanFilesAsync(offloadDetails, true));
                }
            });
        }

        private static string GetRelativeFileName(string fullFileName, string absolutePart)
        {
            // Replace removes every occurrence of the root, not just a leading one, and then
            // leading backslashes are trimmed. For example, C:\Data\Run1\a.tif with root C:\Data
            // gives Run1\a.tif.
            return fullFileName.Replace(absolutePart, string.Empty).TrimStart('\\');
        }

        /// <summary>
        /// Holds what one pending offload needs: the acquisition parameters and the two shared
        /// references taken in PrepareOffloadingWithContext.
        /// </summary>
        private class OffloadDetails
        {
            public IBioQuantumAcqParams BioQuantumAcqParams { get; set; }
            public ISharedDisposable<ICapCameraAcquisitionMode> SharedCameraAcquisitionMode { get; set; }
            public ISharedDisposable<GatanDirectDetectionCameraContext> SharedContext { get; set; }
        }
    }
}
