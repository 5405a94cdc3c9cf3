using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// Tracks the progress of a measurement analysis and wraps an <see cref="IProgressDisplay"/> 
    /// allowing consumers to continue to use the old <see cref="IProgressDisplay"/> interface
    /// while additional data is calculated.
    /// </summary>
    public class AnalysisProgress
    {
        #region Fields

        // Needs atomic operations to be thread safe so using a long value
        long _pixelsProcessed;

        readonly long _totalPixels;
        readonly IProgressDisplay _progressDisplay;

        #endregion

        #region Constructors

        /// <summary>
        /// The total is widened to long. A total of zero makes the percentage infinite or NaN.
        /// </summary>
        public AnalysisProgress(uint totalPixels, IProgressDisplay progressDisplay)
        {
            _pixelsProcessed = 0;
            _totalPixels = totalPixels;
            _progressDisplay = progressDisplay;
        }

        #endregion

        #region Public Methods

        public void SetProgressState(IProgressState state)
        {
            _progressDisplay.SetProgressState(state);
        }

        public void ResetPixelsProcessed()
        {
            Interlocked.Exchange(ref _pixelsProcessed, 0);
        }

        /// <summary>
        /// Tracks the completion of one pixel. The amount of pixels expected and the percentage are
        /// calculated against the calculated value based on XRayMeasurement parameters.
        /// </summary>
        /// <returns>The current number of pixels processed</returns>
        public long IncrementPixelsProcessed()
        {
            long processedValue = Interlocked.Increment(ref _pixelsProcessed);
            // Uses the value returned by the increment rather than re-reading the counter, so
            // concurrent callers each report their own count.
            _progressDisplay.UpdateProgress((double)processedValue / (double)_totalPixels * 100.0);
            return processedValue;
        }

        public long AddPixelsProcessed(int pixelCount)
        {
            // A negative count lowers the progress.
            long processedValue = Interlocked.Add(ref _pixelsProcessed, pixelCount);
            _progressDisplay.UpdateProgress((double)processedValue / (double)_totalPixels * 100.0);
            return processedValue;
        }

        public CancellationToken CancellationToken => _progressDisplay.CancellationToken;

        public void RequestCancel()
        {
            _progressDisplay.RequestCancel();
        }

        #endregion
    }
}
