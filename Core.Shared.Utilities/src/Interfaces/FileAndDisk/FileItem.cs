/*
 * Captures the state of one file at the moment Create runs: its path, its length, and whether the
 * file and its parent directory exist. Create accepts only rooted paths, and the values are not
 * refreshed afterwards.
 */
namespace Core.Shared.Utilities.Interfaces.FileAndDisk
{
    using System;
    using System.IO;

    public sealed class FileItem
    {
        public string FilePath { get; }

        /// <summary>
        /// Determines whether the parent directory of the file exists
        /// </summary>
        public bool DirectoryExists { get; }

        public long SizeInBytes { get; }

        public bool FileExists { get; }

        private FileItem(string filePath, bool fileExists, bool directoryExists, long sizeInBytes)
        {
            FilePath = filePath;
            DirectoryExists = directoryExists;
            SizeInBytes = sizeInBytes;
            FileExists = fileExists;
        }

        public static FileItem Create(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                // Whitespace-only input also throws ArgumentNullException, not only null.
                throw new ArgumentNullException(nameof(filePath));
            }

            if (!Path.IsPathRooted(filePath))
            {
                throw new ArgumentException("Invalid file path", nameof(filePath));
            }

            var fileInfo = new FileInfo(filePath);

            // A missing file reports size 0, and a path whose Directory is null reports
            // DirectoryExists as false.
            return new FileItem(
                filePath,
                fileInfo.Exists,
                fileInfo.Directory != null && fileInfo.Directory.Exists,
                fileInfo.Exists ? fileInfo.Length : 0);
        }
    }
}
