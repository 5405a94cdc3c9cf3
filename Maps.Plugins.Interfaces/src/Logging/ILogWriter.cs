using System;

using Maps.Plugins.Interfaces.DataStructures.Logging;

namespace Maps.Plugins.Interfaces.Logging
{
    /// <summary>
    /// Interface used by plugins for writing events for logging/tracing purposes.
    /// </summary>
    public interface ILogWriter : IDisposable
    {
        /// <summary>
        /// Category is a flags enum, so one entry can carry several categories, e.g. Hardware |
        /// Communication. Dispose the writer when logging ends.
        /// </summary>
        void Write(string message, string originator, Severity severity, Category category);
    }
}
