using System;

namespace CameraOffloadService.Interfaces.Proxies
{
    /// <summary>
    /// Keep Alive thread that runs to prevent a acquisition run from going stale
    /// </summary>
    public interface IKeepAliveThread
    {
        /// <summary>
        /// Gets the keep alive thread events
        /// </summary>
        IKeepAliveThreadEvents Events { get; }
        /// <summary>
        /// Starts the keep alive thread
        /// </summary>
        /// <param name="acquisitionRunId">Target acquisition run id</param>
        /// <param name="getDMPAccessToken">Used to retrieve the current DMP access token</param>
        void Start(string acquisitionRunId, Func<string> getDMPAccessToken);
        /// <summary>
        /// Triggers an immediate keep alive operation
        /// </summary>
        void Trigger();
        /// <summary>
        /// Stops the keep alive thread
        /// </summary>
        void Stop();
    }
}
