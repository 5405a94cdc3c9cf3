using System;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Provides real-time information about the status of individual planes within a layer
    /// </summary>
    public interface IPlaneStatusProvider
    {
        /// <summary>
        /// Raised when plane status changes, after which subscribers call GetPlaneStatus to read
        /// the new value.
        /// </summary>
        event EventHandler StatusUpdated;
        PlaneStatus GetPlaneStatus();
    }
}
