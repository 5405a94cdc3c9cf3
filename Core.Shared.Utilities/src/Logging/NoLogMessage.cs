using Core.Shared.Utilities.Interfaces.Logging;

namespace Core.Shared.Utilities.Logging
{
    /// <summary>
    /// An <see cref="ILogMessage"/> that drops every message; used when the caller gives no log.
    /// </summary>
    public sealed class NoLogMessage : ILogMessage
    {
        public void Information(string message)
        {
        }

        public void Warning(string message)
        {
        }

        public void Error(string message)
        {
        }
    }
}
