using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// IsReadyForStitching and CanBeStitched both return a reason string through an out parameter
    /// when the answer is false.
    /// </summary>
    public interface IStitchingService
    {
        bool IsReadyForStitching(ITileLayer tileLayer);
        bool IsReadyForStitching(ITileLayer tileLayer, out string reasonNotReady);
        /// <summary>
        /// InitiateManualStitching is paired with the InitiateManualStitchingRequest event.
        /// </summary>
        void InitiateManualStitching(ITileLayer tileLayer);
        event EventHandler<InitiateStitchingEventArgs> InitiateManualStitchingRequest;
        void QueueStitchJob(ITileLayer tileLayer);
        /// <summary>
        /// Queues stitch and adjust jobs for several layers at once; autoStart and the target
        /// directory apply to all of them.
        /// </summary>
        void QueueStitchAndAdjustAllJobs(IList<ITileLayer> tileLayers, bool autoStart, string targetDirector);
        /// <summary>
        /// This overload alone returns the queued IJob.
        /// </summary>
        IJob QueueStitchJob(QueueStitchJobParameters queueStitchJobParameters);
        bool CanBeStitched(ITileLayer tileLayer, out string reasonCantStitch);
        /// <summary>
        /// Call CanGetOffset first to check that an offset can be obtained for the layer.
        /// </summary>
        Angle GetOffset(ITileLayer tileLayer);
        bool CanGetOffset(ITileLayer tileLayer);
        bool Autostitch { get; }

        /// <summary>
        /// Returns True if stitching has been complete on this layer AND it has stitched information (ie it was not canceled or failed)
        /// </summary>
        /// <param name="tileLayer">TileLayer Object to check</param>
        /// <returns>True is Stitching Complete and information is available</returns>
        bool HasStitchingResults(ITileLayer tileLayer);

        /// <summary>
        /// If stitching has been complete on this layer AND it has stitching information (ie it was not canceled or failed) then this
        /// will return the <see cref="IStitchingResult" /> for the layer.
        /// </summary>
        /// <param name="tileLayer">TileLayer Object to check</param>
        /// <returns>If results are available then it will return the results for this tile layer, or null if results aren't available.</returns>
        IStitchingResult GetStitchingResult(ITileLayer tileLayer);

        /// <summary>
        /// Raised when a stitch finishes; HasStitchingResults tells a finished stitch with data
        /// apart from one that was cancelled or failed.
        /// </summary>
        event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;
    }
}
