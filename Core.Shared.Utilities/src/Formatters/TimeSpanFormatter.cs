namespace Core.Shared.Utilities.Formatters
{
    using System;

    /// <summary>
    /// Provides a custom timespan formatter
    /// </summary>
    public static class TimeSpanFormatter
    {
        /// <summary>
        /// Formats the timespan to a human-readable string
        /// </summary>
        /// <param name="timeSpan">The timespan to format</param>
        /// <returns>A human-readable representation of the timespan</returns>
        public static string Format(this TimeSpan timeSpan)
        {
            // Picks the largest unit under which the magnitude stays below 1; negative spans keep
            // their sign.
            if (timeSpan.Ticks == 0)
            {
                return "0 ms";
            }

            if (Math.Abs(timeSpan.TotalSeconds) < 1)
            {
                // Sub-second spans show four decimals, for example 0.5 s gives 500.0000 ms.
                return string.Format("{0:N4} ms", timeSpan.TotalMilliseconds);
            }

            if (Math.Abs(timeSpan.TotalMinutes) < 1)
            {
                return string.Format("{0:N2} seconds", timeSpan.TotalSeconds);
            }

            if (Math.Abs(timeSpan.TotalHours) < 1)
            {
                return string.Format("{0:N2} minutes", timeSpan.TotalMinutes);
            }

            if (Math.Abs(timeSpan.TotalDays) < 1)
            {
                return string.Format("{0:N2} hours", timeSpan.TotalHours);
            }

            // A day or more is always shown in days, however large.
            return string.Format("{0:N2} days", timeSpan.TotalDays);
        }
    }
}
