using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Concurrent thread-safe modal mineralogy builder for a particular measurement. 
    /// purpose for existence:
    /// Contains a threadlocal modal mineralogy
    /// - we can add seen modal mineralogies from multiple threads concurrently
    /// - we can get back a bulk measurement value for it (via the ModalMineralogy property)
    /// </summary>
    public sealed class ConcurrentModalMineralogyBuilder : IDisposable
    {

        /// <summary>
        /// Each worker thread gets its own dictionary, so adding grains never needs a lock; the
        /// totals from all threads are only combined when ModalMineralogy is read.
        /// </summary>
        private readonly ThreadLocal<Dictionary<Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight>> _modalMineralogyThreadLocal;

        public ConcurrentModalMineralogyBuilder()
        {
            // trackAllValues: true so that the dictionary of every thread can be summed later.
            _modalMineralogyThreadLocal = new ThreadLocal<Dictionary<Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight>>(true);
        }

        private Dictionary<SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight> ModalMineralogyCurrentThread
        {
            get
            {
                // A new thread has no dictionary yet, so one is created on first use; after that
                // the same instance is returned to that thread.
                if (!_modalMineralogyThreadLocal.IsValueCreated)
                {
                    _modalMineralogyThreadLocal.Value = new Dictionary<SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight>();
                }

                return _modalMineralogyThreadLocal.Value;
            }
        }

        /// <summary>
        /// Add the modal mineralogy for a grain to our summary of measurement modal mineralogy.
        /// This method is meant to be thread-safe.
        /// total measurement modal mineralogy is calculated by summing the modal mineralogy from each worker thread
        /// from the list of measured grains
        /// </summary>
        /// <param name="grainModalMineralogy"></param>
        public void AddModalMineralogy(IEnumerable<KeyValuePair<SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight>> grainModalMineralogy)
        {
            // The dictionary is fetched once per grain, so every pair of this grain goes into the
            // calling thread's running total.
            var runningTotalModalMineralogyForCurrentThread = ModalMineralogyCurrentThread;
            foreach (var keyValuePair in grainModalMineralogy)
            {
                var key = keyValuePair.Key;
                var value = keyValuePair.Value;
                AddToTotal(runningTotalModalMineralogyForCurrentThread, key, value);
            }
        }

        /// <summary>
        /// A key seen for the first time starts from an empty VolumeWeight before the value is
        /// added to it.
        /// </summary>
        private void AddToTotal(Dictionary<SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight> runningTotal, SolidSolutionCompositionalRangeId key, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight value)
        {
            Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight running;

            if (!runningTotal.TryGetValue(key, out running))
            {
                running = new Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight();
            }
            running.Add(value);
            // Writing the result back keeps the new total even if VolumeWeight is a value type and
            // Add changed only the local copy.
            runningTotal[key] = running;
        }

        public Dictionary<SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight> ModalMineralogy
        {
            // Builds a new dictionary on every read and sums each thread's totals into it. For
            // example, 2.0 from one thread and 3.0 from another give 5.0 for the same key. Reading
            // while workers are still adding can miss what they have not yet added.
            get
            {
                var total = new Dictionary<SolidSolutionCompositionalRangeId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification.VolumeWeight>();
                foreach (var result in _modalMineralogyThreadLocal.Values)
                {
                    result.ForEach(mineralArea => AddToTotal(total, mineralArea.Key, mineralArea.Value));
                }
                return total;
            }
        }

        public void Dispose()
        {
            // After Dispose, neither the per-thread dictionaries nor ModalMineralogy can be used.
            _modalMineralogyThreadLocal.Dispose();
        }
    }
}
