namespace Core.Shared.Utilities.Interfaces.Logging
{
    /// <summary>
    /// Writes log messages of a given severity.
    /// </summary>
    public interface ILogMessage
    {
        void Information(string message);

        void Warning(string message);

        void Error(string message);
    }
}
