using System;

namespace CameraOffloadService.Interfaces.Proxies
{
    /// <summary>
    /// Keep alive thread events
    /// </summary>
    public interface IKeepAliveThreadEvents
    {
        /// <summary>
        /// Fired when the keep alive request fails
        /// </summary>
        event Action<(string acquisitionRunId, DateTime timeStamp)> KeepAliveFailed;
    }
}
