namespace Core.Shared.Utilities.Resources
{
    /// <summary>
    /// The messages of this library (format strings).
    /// </summary>
    internal static class Messages
    {
        /// <summary>{0} expected status code, {1} received status code, {2} reason phrase, {3} server message.</summary>
        internal static string HttpError => "HTTP request failed: expected status {0}, received {1} ({2}). {3}";

        internal static string InvalidResponse => "The response can not be read as {0}.";

        internal static string NotSupported => "The request {0} is not supported.";

        internal static string ResponseTimeout => "No response received within {0}.";

        /// <summary>{0} file name, {1} new line, {2} exception.</summary>
        internal static string CanNotDetermineFileSize => "Can not determine the size of file {0}.{1}{2}";

        internal static string CanNotDetermineFreeSpace => "Can not determine the free space of {0}.";

        internal static string PropertyCanNotBeNullOrEmpty => "{0} can not be null or empty.";
    }
}
