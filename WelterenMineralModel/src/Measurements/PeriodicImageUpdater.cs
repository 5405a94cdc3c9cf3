/*
 * Throttles preview updates. Each call may clone the locked bitmap and hand the copy to a
 * callback, at most once per delay period, and never while another thread's update is still
 * running. A cheap unlocked check rejects most calls, and a second check under the lock settles
 * races.
 */
namespace WelterenMineralModel.Measurements
{
    using System;
    using System.Drawing;

    using Rendario.Applications.WelterenMineral.Utils;

    public class PeriodicImageUpdater
    {
        private readonly LockedBitmap _sourceImage;

        private readonly Action<Bitmap> _previewProgress;

        private readonly TimeSpan _updateDelay;

        private readonly object _nextUpdateLock = new object();

        /// <summary>
        /// Volatile so the unlocked pre-check sees writes made under the lock by other threads.
        /// </summary>
        private volatile bool _updateInProgress;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first call to ProvideUpdatePeriodically publishes at
        /// once.
        /// </summary>
        private DateTime _nextUpdate;

        /// <summary>
        /// This instance field is initialised before the constructor body runs, so the constructor
        /// sees five seconds. Changing it after construction has no effect on _updateDelay.
        /// </summary>
        public TimeSpan DefaultUpdateDelay = TimeSpan.FromSeconds(5);

        public PeriodicImageUpdater(LockedBitmap sourceImage, Action<Bitmap> previewProgress, TimeSpan? updateDelay = null)
        {
            _sourceImage = sourceImage;
            _previewProgress = previewProgress;
            _updateDelay = updateDelay ?? DefaultUpdateDelay;
        }

        public void ProvideUpdatePeriodically()
        {
            // With no image the updater does nothing at all.
            if (_sourceImage == null)
            {
                return;
            }

            // No need for locking while _updateInProgress is false and time is not up.
            // When we establish those conditions, make sure another thread does not update _updateInProgress.
            var now = DateTime.Now;
            if (now < _nextUpdate || _updateInProgress)
            {
                return;
            }

            lock (_nextUpdateLock)
            {
                // Re-checked under the lock because another thread may have claimed the update
                // since the unlocked test.
                if (now < _nextUpdate || _updateInProgress)
                {
                    return;
                }

                _updateInProgress = true;
            }

            // Invoked outside the lock, so a slow callback does not block other callers; they
            // return early while _updateInProgress is true.
            _previewProgress(_sourceImage.Clone());

            lock (_nextUpdateLock)
            {
                _updateInProgress = false;
                // The next slot is timed from when the callback finishes. With a 5 s delay and a 2
                // s callback, updates start about 7 s apart.
                _nextUpdate = DateTime.Now.Add(_updateDelay);
            }
        }
    }
}
