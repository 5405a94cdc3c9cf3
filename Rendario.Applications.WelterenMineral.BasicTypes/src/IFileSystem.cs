/*
 * Wraps file and directory operations behind an interface, with an extension that retries
 * recursive directory deletion. The retry helper relies only on the interface's DeleteDirectory,
 * so it works with any implementation.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface IFileSystem
    {
        bool DirectoryExists(string directory);
        void CreateDirectory(string directory);
        bool FileExists(string filename);
        void MoveFile(string sourceFilename, string destinationFilename);
        void DeleteFile(string filename);
        long GetFileSize(string filename);
        void RenameDirectory(string existingFolder, string newFolder);
        void TruncateFileToZeroBytes(string filename);
        void DeleteDirectory(string existingLocation, bool recursive);
        DateTime GetLastModifiedDate(string filename);
        void SetLastModifiedDate(string filename, DateTime dateTime);
        TextReader OpenFile(string filename);
        string[] ReadAllLines(string filename);
        IEnumerable<string> EnumerateFiles(string folder, string searchPattern, SearchOption searchOption);
        IEnumerable<string> EnumerateDirectories(string folder);
        IEnumerable<string> EnumerateFiles(string folder);
    }

    public static class FileSystemExtensions
    {
        /// <summary>
        /// Deletes the folder and its contents, trying again up to attempts times, waiting
        /// delayMilliseconds between tries, while the files are still held open.
        /// </summary>
        public static void DeleteDirectoryRecursiveEx(this IFileSystem fileSystem, string directory, int attempts, int delayMilliseconds)
        {
            // With attempts=3 and delay=100, tries 1 and 2 that fail with IOException or
            // UnauthorizedAccessException each sleep 100 ms, and a failure on try 3 is rethrown.
            // The wait is therefore at most (attempts-1)*delay ms, and attempts of 1 or less
            // rethrow on the first failure.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // Exceptions of any other type are not caught and propagate at once, whatever
                    // attempt is running.
                    fileSystem.DeleteDirectory(directory, true);
                    // Success is the only exit from the otherwise unbounded loop.
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < attempts)
                {
                    System.Threading.Thread.Sleep(delayMilliseconds);
                }
            }
        }
    }
}
