namespace Core.Shared.Utilities.Interfaces.Performance
{
    using System;

    /// <summary>
    /// Measures how long operations take.
    /// </summary>
    public interface IPerformanceMeasurements
    {
        /// <summary>
        /// Starts measuring the item for the given context; disposing the result ends the measurement.
        /// </summary>
        IDisposable StartDisposableMeasurement(PerformanceItem item, string context);
    }
}
