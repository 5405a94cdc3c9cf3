/*
 * Runs image acquisitions on an instrument: STEM scans go through a StemAcquisition object, and
 * camera and FluCam images go straight through detector calls. The class keeps at most one STEM
 * acquisition, in CurrentStemAcquisition. Each STEM entry point takes the Synchronization lock and
 * calls CheckPreviousStemAcquisition, which refuses to start while a busy acquisition exists and
 * disposes an idle one; the entry point then creates, registers, prepares and usually starts its
 * own acquisition. Single acquisitions wait, collect and drop their acquisition afterwards, while
 * continuous and synchronized imaging leave it current so later calls can collect frames or abort
 * it. ActivateSynchronizedImaging must run before AcquireNextSynchronizedFrames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Imaging.gen.Scanning;
using Rendario.Imaging.Pipeline;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Generic.Pillar;
using TemApp.OneOmp.Generic.Scanning;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;

namespace TemApp.OneOmp.Generic
{
    public class Acquisition : AcquisitionBase
    {
        /// <summary>
        /// These ids are passed to each StemAcquisition. AcquireNextSynchronizedFrames compares the
        /// current Id with SynchronizedImagingId to confirm that ActivateSynchronizedImaging
        /// created it, which makes its cast valid.
        /// </summary>
        private const string AcquireImagesWithMetadataId = "AcquireImagesWithMetadata";
        private const string ContinuousImagingId = "ContinuousImaging";
        private const string SynchronizedImagingId = "ActivateSynchronizedImaging";

        /// <summary>
        /// Guards CurrentStemAcquisition and the check, create and start sequence, so two callers
        /// cannot both pass CheckPreviousStemAcquisition. Waiting for frames happens outside the
        /// lock, so DeactivateAcquisition can still take it and abort.
        /// </summary>
        private object Synchronization { get; } = new object();
        /// <summary>
        /// Null when no STEM acquisition exists. An idle one left here is disposed by the next
        /// start.
        /// </summary>
        private IStemAcquisition CurrentStemAcquisition { get; set; }

        /// <summary>
        /// Reading picks a camera from the detector states, and writing inserts or retracts
        /// detectors instead of storing a value; see GetCurrentCamera and SetCurrentCamera.
        /// </summary>
        protected override ICameraDetector CurrentCamera
        {
            get => GetCurrentCamera(Instrument.Detectors.Cameras);
            set => SetCurrentCamera(value, Instrument.Detectors.Cameras);
        }

        protected override IEnumerable<ICameraDetector> AvailableCameras => Instrument.Detectors.Cameras;

        protected override bool IsFlucamOnAcquisitionServer => Instrument.Configuration.TemServerVersion >= Constants.TEM72;


        public Acquisition(Core.Shared.Utilities.Interfaces.Dispose.IDisposeStack disposeStack, IInstrument instrument) :
            base(disposeStack, instrument)
        {
        }

        protected override ICameraSetting GetCameraSetting(string name)
        {
            // Matches on the exact Name. An unknown name gives null instead of an exception, and a
            // match is paired with that detector's default acquisition parameters.
            var detector = Instrument.Detectors.Cameras.FirstOrDefault(x => x.Name == name);
            return detector != null ? new CameraSetting(detector, detector.GetDefaultAcqParams()) : null;
        }

        protected override RawImage AcquireImage(IScanningDetector scanningDetector, IRasterScanParams scanParams)
        {
            // First throws if the result is empty.
            return AcquireImages(new[] { scanningDetector }, scanParams).First().Value;
        }

        protected override IEnumerable<KeyValuePair<string, RawImage>> AcquireImages(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams)
        {
            // Keeps only each RawImage and drops the metadata. ToDictionary throws if two entries
            // share a key.
            return AcquireImagesWithMetadata(scanningDetectors, scanParams).ToDictionary(x => x.Key, x => x.Value.RawImage);
        }

        protected override IEnumerable<KeyValuePair<string, RawImageResult>> AcquireImagesWithMetadata(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams)
        {
            // Declared outside try so the finally block can reach it. It stays null when
            // CheckPreviousStemAcquisition refuses to start, so the finally block leaves the busy
            // acquisition current.
            IStemAcquisition<SnapshotFilter, RawImageResult> stemAcquisition = null;

            try
            {
                lock (Synchronization)
                {
                    CheckPreviousStemAcquisition();

                    // ConnectSnapshotFilter builds a filter on a pipeline source, and the lambda
                    // disposes such a filter.
                    stemAcquisition = new StemAcquisition<SnapshotFilter, RawImageResult>(DisposeStack, Instrument.Detectors, Instrument.Scan, AcquireImagesWithMetadataId, ConnectSnapshotFilter, snapshotFilter => { snapshotFilter.Dispose(); });
                    // Registered before Prepare and Start, so DeactivateAcquisition can abort it
                    // as soon as the lock is released.
                    CurrentStemAcquisition = stemAcquisition;

                    // Passes 1 and 16-bit depth with no raster-scan callback; the continuous path
                    // passes 0 and 8 bits instead.
                    stemAcquisition.Prepare(scanningDetectors.Select(x => x.Name), scanParams, 1, StemDetectorBitDepth.Bits16, null);
                    stemAcquisition.Start();
                }

                // The started and finished events bracket the blocking Wait and are raised outside
                // the lock.
                RaiseAcquisitionStarted(stemAcquisition.FrameTime);

                stemAcquisition.Wait();

                RaiseAcquisitionFinished();

                // For each camera, the image goes through RawImageHelper.SafeClone before the
                // filter input is disconnected, and the metadata for that camera name is read
                // after the disconnect.
                return stemAcquisition.CollectImages((cameraName, snapshotFilter) =>
                {
                    var rawImage = RawImageHelper.SafeClone(snapshotFilter.GetImage());
                    snapshotFilter.Input.Disconnect();
                    var metadata = snapshotFilter.GetCOMMetadata(cameraName);
                    return new RawImageResult(rawImage, null, metadata, Instrument.MetadataConverterHelper, null);
                });
            }
            finally
            {
                // Runs on success and on failure, so a finished single acquisition never stays
                // current and cannot block the next one; another acquisition that refused this one
                // stays current, so it can still be aborted.
                lock (Synchronization)
                {
                    DisposeStack.DisposeItem((IDisposable)stemAcquisition);
                    if (CurrentStemAcquisition == stemAcquisition)
                        CurrentStemAcquisition = null;
                }
            }
        }

        protected override RawImage AcquireCcdImage(IFluCamDetector cameraDetector, double exposureTime, double gain)
        {
            // Starts from the FluCam's default parameters and overrides only exposure time and
            // gain.
            IFlucamAcqParams flucamAcqParams = cameraDetector.GetDefaultFluCamAcqParams();
            flucamAcqParams.ExposureTime = exposureTime;
            flucamAcqParams.Gain = gain;
            return AcquireCcdImage(cameraDetector, flucamAcqParams);
        }

        protected override RawImage AcquireCcdImage(IFluCamDetector cameraDetector, IFlucamAcqParams acqParams)
        {
            // Returns only the image; the ICameraSetting overload below keeps the whole result.
            return cameraDetector.AcquireImage(acqParams).RawImage;
        }

        protected override RawImageResult AcquireCcdImage(ICameraSetting camera)
        {
            return camera.Detector.AcquireImage(camera.AcqParams);
        }

        /// <summary>
        /// The continuous CCD and FluCam start and stop methods call the detector directly and
        /// never touch the lock or CurrentStemAcquisition.
        /// </summary>
        protected override RawImage ActivateCcdAcquisition(IContinuousAcquisition detector, ICameraAcqParams acqParams, long integrationCount)
        {
            return detector.StartContinuousAcquisition(acqParams, integrationCount);
        }

        protected override void DeactivateCcdAcquisition(IContinuousAcquisition detector)
        {
            detector.StopContinuousAcquisition();
        }

        protected override RawImage ActivateFlucamAcquisition(IFluCamDetector detector, IFlucamAcqParams acqParams, long integrationCount)
        {
            return detector.StartContinuousAcquisition(acqParams, integrationCount);
        }

        protected override void DeactivateFlucamAcquisition(IFluCamDetector detector)
        {
            detector.StopContinuousAcquisition();
        }

        protected override RawImage ActivateContinuousImaging(IScanningDetector scanningDetector, IRasterScanParams scanParams, long averageCount)
        {
            IStemAcquisition<Rendario.Imaging.gen.Pipeline.PipelineBufferExtractor, RawImage> stemAcquisition;

            lock (Synchronization)
            {
                CheckPreviousStemAcquisition();

                // The extractor is released as a COM instance rather than disposed.
                stemAcquisition = new StemAcquisition<Rendario.Imaging.gen.Pipeline.PipelineBufferExtractor, RawImage>(DisposeStack, Instrument.Detectors, Instrument.Scan, ContinuousImagingId, ConnectPipelineBufferExtractor, filter => COMUtils.ReleaseCOMInstance(filter));
                CurrentStemAcquisition = stemAcquisition;
                // Uses one detector, passes 0 where the single acquisition passes 1, and uses
                // 8-bit depth.
                stemAcquisition.Prepare(new[] { scanningDetector.Name }, scanParams, 0, StemDetectorBitDepth.Bits8, null);

                stemAcquisition.Start();
            }

            // Raises no events and does not clear CurrentStemAcquisition, so the acquisition stays
            // current for DeactivateAcquisition and for the next start's check. First throws if
            // nothing is collected.
            return stemAcquisition.CollectImages((cameraName, filter) => RawImage.FromIRawImage2(filter.GetImageBuffer())).First().Value;
        }

        /// <summary>
        /// Prepares the acquisition but does not start it. On success it stays current for
        /// AcquireNextSynchronizedFrames, which starts it on the first call.
        /// </summary>
        protected override void ActivateSynchronizedImaging(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams)
        {
            IStemAcquisition<SnapshotFilter, RawImage> stemAcquisition = null;
            try
            {
                lock (Synchronization)
                {
                    CheckPreviousStemAcquisition();

                    stemAcquisition = new StemAcquisition<SnapshotFilter, RawImage>(DisposeStack, Instrument.Detectors, Instrument.Scan, SynchronizedImagingId, ConnectSnapshotFilter, filter => { filter.Dispose(); });
                    CurrentStemAcquisition = stemAcquisition;
                    // The callback sets the raster scan to software synchronization over all
                    // frames. AcquireNextSynchronizedFrames drives it with Start or Continue, each
                    // followed by Synchronize.
                    stemAcquisition.Prepare(scanningDetectors.Select(x => x.Name), scanParams, 0, StemDetectorBitDepth.Bits16, rasterScan =>
                    {
                        rasterScan.ScanSynchronizationSource = SynchronizationSourceType.Software;
                        rasterScan.ScanSynchronization = ScanSynchronizationType.AllFrames;
                    });
                }
            }
            catch
            {
                // Another acquisition that refused this one stays current, so it can still be
                // aborted.
                lock (Synchronization)
                {
                    DisposeStack.DisposeItem((IDisposable)stemAcquisition);
                    if (CurrentStemAcquisition == stemAcquisition)
                        CurrentStemAcquisition = null;
                }

                // Rethrows the original exception once cleanup is done.
                throw;
            }
        }

        protected override IEnumerable<KeyValuePair<string, RawImage>> AcquireNextSynchronizedFrames()
        {
            IStemAcquisition<SnapshotFilter, RawImage> stemAcquisition;

            lock (Synchronization)
            {
                // Needs a current acquisition made by ActivateSynchronizedImaging, which is what
                // keeps the cast below valid; any other state throws InvalidOperationException.
                if (CurrentStemAcquisition == null || CurrentStemAcquisition.Id != SynchronizedImagingId)
                    throw new InvalidOperationException("Stem acquisition is not synchronized");

                // Held in a local so the rest runs unlocked and DeactivateAcquisition can still
                // abort in the meantime.
                stemAcquisition = (IStemAcquisition<SnapshotFilter, RawImage>)CurrentStemAcquisition;
            }

            try
            {
                // The first call after activation finds the prepared acquisition idle and starts
                // it; later calls continue it for the next frame set.
                if (stemAcquisition.IsIdle)
                {
                    stemAcquisition.Start();
                }
                else
                {
                    stemAcquisition.Continue();
                }

                RaiseAcquisitionStarted(stemAcquisition.FrameTime);

                stemAcquisition.Synchronize();

                RaiseAcquisitionFinished();

                // Returns each filter's image as it is, without the clone and metadata used by
                // single acquisitions.
                return stemAcquisition.CollectImages((cameraName, filter) => filter.GetImage());
            }
            catch
            {
                // Any failure disposes the acquisition and clears it unconditionally, so
                // ActivateSynchronizedImaging must run again before the next frame.
                lock (Synchronization)
                {
                    DisposeStack.DisposeItem(stemAcquisition as IDisposable);
                    CurrentStemAcquisition = null;
                }

                throw;
            }
        }

        protected override RawImage AcquireNextSynchronizedFrame()
        {
            // On an empty result, FirstOrDefault gives a default pair whose Value is null.
            return AcquireNextSynchronizedFrames().FirstOrDefault().Value;
        }

        /// <summary>
        /// Only requests an abort. The acquisition is neither disposed nor cleared, so a later
        /// start still sees it in CheckPreviousStemAcquisition.
        /// </summary>
        protected override void DeactivateAcquisition()
        {
            lock (Synchronization)
            {
                if (CurrentStemAcquisition == null)
                    return;

                CurrentStemAcquisition.Abort();
            }
        }

        protected override IEnumerable<IResolution> GetSupportedScanningResolutions()
        {
            return Instrument.Scan.GetSupportedScanningResolutions();
        }

        protected override RangeData<double> GetDwellTimeMinMax()
        {
            return Instrument.Scan.GetDwellTimeRange();
        }

        protected override IFluCamDetector FindFluCam()
        {
            // Throws FluCamException when no camera implements IFluCamCameraDetector.
            ICameraDetector flucam = AvailableCameras.FirstOrDefault(x => x is IFluCamCameraDetector);
            if (flucam == null)
                throw new FluCamException("FluCam can not be found");

            return (IFluCamDetector)flucam;
        }

        /// <summary>
        /// Prefers the first insertable camera that is inserted. Failing that, it takes the first
        /// non-FluCam camera that is not insertable, then any non-FluCam camera, and null if there
        /// is none. Example: a retracted insertable A and a fixed B give B; with only retracted
        /// insertable non-FluCam cameras, the first of them is returned.
        /// </summary>
        protected virtual ICameraDetector GetCurrentCamera(IList<ICameraDetector> availableCameras)
        {
            var insertableDetectors = availableCameras.Where(x => x.Properties.Insertable);
            var currentCamera = insertableDetectors.FirstOrDefault(x => x.InsertionState == DetectorInsertionState.Inserted);
            if (currentCamera == null)
            {
                var nonFluCamDetectors = availableCameras.Where(x => !(x is IFluCamDetector)).ToList();
                currentCamera = nonFluCamDetectors.FirstOrDefault(x => !x.Properties.Insertable) ?? nonFluCamDetectors.FirstOrDefault();
            }
            return currentCamera;
        }

        /// <summary>
        /// FluCams and names not found in the list are ignored. Choosing an insertable camera
        /// inserts it without retracting others. Choosing a fixed camera retracts every inserted
        /// insertable camera, so GetCurrentCamera then falls back to a fixed one.
        /// </summary>
        protected virtual void SetCurrentCamera(ICameraDetector camera, IList<ICameraDetector> availableCameras)
        {
            if (camera is IFluCamDetector)
                return;

            ICameraDetector currentCamera = availableCameras.FirstOrDefault(x => x.Name == camera.Name);

            if (currentCamera == null)
                return;

            if (currentCamera.Properties.Insertable)
            {
                currentCamera.Insert();
            }
            else
            {
                foreach (ICameraDetector insertedCamera in availableCameras.Where(availableCamera => availableCamera.Properties.Insertable && availableCamera.InsertionState == DetectorInsertionState.Inserted))
                {
                    insertedCamera.Retract();
                }
            }
        }

        /// <summary>
        /// Runs under the Synchronization lock. A busy acquisition makes the new start fail, with
        /// its Id in the message. An idle one is disposed but stays referenced until the caller
        /// overwrites CurrentStemAcquisition.
        /// </summary>
        private void CheckPreviousStemAcquisition()
        {
            if (CurrentStemAcquisition == null)
                return;

            if (!CurrentStemAcquisition.IsIdle)
                throw new AcquisitionException($"Cannot start acquisition when another acquisition ({CurrentStemAcquisition.Id}) is active.");

            DisposeStack.DisposeItem(CurrentStemAcquisition as IDisposable);
        }

        /// <summary>
        /// Wraps the COM source, connects the filter to it and enables the filter before handing it
        /// back.
        /// </summary>
        private static SnapshotFilter ConnectSnapshotFilter(IPipelineSource pipelineSource)
        {
            var snapshotFilter = new SnapshotFilter();
            snapshotFilter.Input.Connect(PipelineSource.FromIPipelineSource(pipelineSource));

            snapshotFilter.Enabled = true;
            return snapshotFilter;
        }

        /// <summary>
        /// Connects the extractor directly to the COM source without wrapping it.
        /// </summary>
        private static Rendario.Imaging.gen.Pipeline.PipelineBufferExtractor ConnectPipelineBufferExtractor(IPipelineSource pipelineSource)
        {
            var filter = new Rendario.Imaging.gen.Pipeline.PipelineBufferExtractorClass();
            filter.Input.Connect(pipelineSource);
            return filter;
        }
    }
}
