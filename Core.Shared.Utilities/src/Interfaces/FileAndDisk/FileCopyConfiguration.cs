namespace Core.Shared.Utilities.Interfaces.FileAndDisk
{
    using System.IO;

    /// <summary>
    /// Gets or sets the configuration for file copy operations.
    /// The SourceShareMode and DestinationShareMode properties should be set to 
    /// FileShare.ReadWrite to workaround the issues with files modified by other software
    /// </summary>
    public sealed class FileCopyConfiguration
    {
        /// <summary>
        /// Defaults: 512 KB buffer (524288 bytes), up to 3 retries, 2000 ms wait between attempts.
        /// </summary>
        private const int DefaultBufferSize = 512 * 1024;
        private const uint DefaultRetryLimit = 3;
        private const uint DefaultRetryElapsedMilliseconds = 2000;

        public int BufferSize { get; set; } = DefaultBufferSize;

        public uint RetryLimit { get; set; } = DefaultRetryLimit;

        public uint RetryElapsedMilliseconds { get; set; } = DefaultRetryElapsedMilliseconds;

        /// <summary>
        /// Defaults to FileShare.None, the enum's zero value, until set.
        /// </summary>
        public FileShare SourceShareMode { get; set; }

        public FileShare DestinationShareMode { get; set; }
    }
}
