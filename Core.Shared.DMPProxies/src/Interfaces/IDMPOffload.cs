/*
 * Declares version lookup and an offload job cycle, in which StartJobAsync gives a job id for a
 * dataset id that RegisterFileAsync and StopJobAsync then take.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Core.Shared.DMPProxies.Interfaces
{
    /// <summary>
    /// Three states of a refresh loop.
    /// </summary>
    public enum RefreshLoopStatus
    {
        Started,
        Running,
        Stopped
    }

    public interface IDMPOffload
    {
        /// <summary>
        /// Declared here directly, not inherited from IDMPVersion.
        /// </summary>
        Task<IReadOnlyDictionary<string,string>> GetVersionsAsync(TimeSpan timeout = default(TimeSpan));

        Task<int> RegisterFileAsync(string jobId, string relativePath, string accessToken, TimeSpan timeout = default(TimeSpan));
        Task<string> StartJobAsync(int dataSetId, bool enableQualityMonitoring, string accessToken, TimeSpan timeout = default(TimeSpan));
        Task StopJobAsync(string jobId, string accessToken, TimeSpan timeout = default(TimeSpan));
    }
}
