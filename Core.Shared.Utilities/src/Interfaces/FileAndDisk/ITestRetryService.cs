namespace Core.Shared.Utilities.Interfaces.FileAndDisk
{
    using System;

    /// <summary>
    /// Lets tests observe the retries of an <see cref="IRetryService"/>.
    /// </summary>
    public interface ITestRetryService
    {
        /// <summary>
        /// Runs before every wait between two attempts.
        /// </summary>
        Action PreRetryDelayAction { get; set; }
    }
}
