namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Wrapper service for System.Io
    /// </summary>
    public interface IFileIOWrapperService
    {
        /// <summary>
        /// Copies all the files from source directory to destination directory.
        /// </summary>
        /// <param name="sourceDirectory">The Source Directory</param>
        /// <param name="destinationDirectory">Destination directory where to copy</param>
        /// <returns>True if copy was successful</returns>
        bool CopyDirectory(string sourceDirectory, string destinationDirectory);

        /// <summary>
        /// Gets the subdirectories of a directory
        /// </summary>
        /// <param name="directory">The directory as a string</param>
        /// <returns>An array containing the full path of the directories obtained in string</returns>
        string[] Directory_GetDirectories(string directory);

        /// <summary>
        /// Gets the filename from the full path of the file.
        /// </summary>
        /// <param name="fileName">The full path of the file</param>
        /// <returns>The filename as a string</returns>
        string Path_GetFileName(string fileName);
    }
}
