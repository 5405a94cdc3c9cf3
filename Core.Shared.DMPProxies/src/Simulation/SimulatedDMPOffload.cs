using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.Utilities;

namespace Core.Shared.DMPProxies.Simulation
{
    /// <summary>
    /// Simulated DMP Offload service provider
    /// </summary>
    public sealed class SimulatedDMPOffload : IDMPOffload
    {
        /// <summary>
        /// Gets the DMP component versions asynchronously.
        /// </summary>
        /// <param name="timeout">The time to wait before timing out a TimeSpan.</param>
        /// <returns>Returns a Dictionary including DMP component name and its version.</returns>
        public Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default)
            => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string> {{DMPProxies.Constants.DMPImportService, Core.Shared.Utilities.Constants.Unknown}});

        /// <summary>
        /// Registers the File's offloading.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="relativePath">The relative file path.</param>
        /// <param name="token">The security token.</param>
        /// <param name="timeout">The time to wait before timing out a TimeSpan.</param>
        /// <returns>Task{System.Int32}.</returns>
        public Task<int> RegisterFileAsync(string jobId, string relativePath, string token, TimeSpan timeout = default)
            => Task.Run(() => new Random().Next(100));

        /// <summary>
        /// Starts the Offload job asynchronously.
        /// </summary>
        /// <param name="dataSetId">The data set identifier.</param>
        /// <param name="enableQualityMonitoring">if set to <c>true</c> [enable quality monitoring].</param>
        /// <param name="token">The security token.</param>
        /// <param name="timeout">The time to wait before timing out a TimeSpan.</param>
        public Task<string> StartJobAsync(int dataSetId, bool enableQualityMonitoring, string token, TimeSpan timeout = default)
            => Task.Run(() => Guid.NewGuid().ToString());

        /// <summary>
        /// Stops the Offload job asynchronously.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="token">The security token.</param>
        /// <param name="timeout">The time to wait before timing out a TimeSpan.</param>
        /// <returns>Task.</returns>
        public Task StopJobAsync(string jobId, string token, TimeSpan timeout = default)
            => Task.CompletedTask;
    }
}
