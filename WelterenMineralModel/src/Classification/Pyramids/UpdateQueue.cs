/*
 * Buffers region and value pairs for one pyramid so that Update runs on batches rather than on
 * single points. The list is guarded by a private lock, while writes lock the pyramid object
 * itself. Any other code locking that same object is therefore serialised with these writes.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids
{
    /// <summary>
    /// Collects region updates for a pyramid and writes them in batches; Flush writes what is
    /// still queued. Add may be called from several threads.
    /// </summary>
    public sealed class UpdateQueue<TPixel>
    {
        private const int BatchSize = 4096;

        private readonly IPyramid<TPixel> _pyramid;
        private readonly object _lock = new object();
        private List<Tuple<IImageRegion, TPixel>> _queued = new List<Tuple<IImageRegion, TPixel>>();

        public UpdateQueue(IPyramid<TPixel> pyramid)
        {
            _pyramid = pyramid;
        }

        public void Add(IImageRegion region, TPixel value)
        {
            List<Tuple<IImageRegion, TPixel>> full = null;
            lock (_lock)
            {
                _queued.Add(Tuple.Create(region, value));
                if (_queued.Count >= BatchSize)
                {
                    // The full list is swapped for a new one inside the lock and written outside
                    // it, so other threads keep adding while a batch of 4096 is written.
                    full = _queued;
                    _queued = new List<Tuple<IImageRegion, TPixel>>();
                }
            }

            if (full != null)
            {
                lock (_pyramid)
                {
                    _pyramid.Update(full);
                }
            }
        }

        public void Flush()
        {
            List<Tuple<IImageRegion, TPixel>> rest;
            lock (_lock)
            {
                rest = _queued;
                _queued = new List<Tuple<IImageRegion, TPixel>>();
            }

            // An empty queue skips the pyramid write.
            if (rest.Count > 0)
            {
                lock (_pyramid)
                {
                    _pyramid.Update(rest);
                }
            }
        }
    }
}
