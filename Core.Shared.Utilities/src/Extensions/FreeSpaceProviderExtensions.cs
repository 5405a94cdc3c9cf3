using Core.Shared.Utilities.Interfaces.FileAndDisk;
using Core.Shared.Utilities.Interfaces.Logging;
using Core.Shared.Utilities.Interfaces.Performance;
using System;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extensions for the <see cref="IFreeSpaceProvider"/> interface.
    /// </summary>
    public static class FreeSpaceProviderExtensions
    {
        /// <summary>
        /// Gets the free space for a specified path.
        /// </summary>
        /// <param name="freeSpaceProvider">The free space provider.</param>
        /// <param name="log">The log.</param>
        /// <param name="performanceMeasurements">The performance measurements.</param>
        /// <param name="path">The path.</param>
        /// <param name="timeout">The time-out.</param>
        /// <returns>
        /// The free space for a specified path.
        /// </returns>
        public static ulong GetAvailableStorageSpace(this IFreeSpaceProvider freeSpaceProvider, ILogMessage log, 
            IPerformanceMeasurements performanceMeasurements, 
            string path, 
            TimeSpan timeout)
        {
            // Measure the performance
            using (performanceMeasurements.StartDisposableMeasurement(PerformanceItems.RefreshAvailableStorageSpace, path))
            {
                // The tuple's Item2 is what this method reports as free space.
                var tuple = freeSpaceProvider.GetFreeSpaceAsync(path);
                // Blocks the calling thread for up to the timeout. On timeout the task keeps
                // running. A faulted task makes Wait throw an AggregateException.
                if (tuple.Wait(timeout))
                {
                    // Always evaluate just free space
                    return tuple.Result.Item2;
                }

                // A timeout returns 0, which looks the same as a full disk to the caller. The
                // warning is the only sign of the difference. The measurement also covers the
                // wait.
                log.Warning(Resources.Messages.CanNotDetermineFreeSpace.FormatInvariant(path));
                return 0;
            }
        }
    }
}
