using System;
using System.IO;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class FileSystemExtensions
    {
        /// <summary>
        /// Deletes the folder and everything in it, trying up to attempts times with
        /// delayMilliseconds between tries (a file may be held open for a moment by a reader).
        /// </summary>
        public static void DeleteDirectoryRecursiveEx(this IFileSystem fileSystem, string directory, int attempts, int delayMilliseconds)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    fileSystem.DeleteDirectory(directory, true);
                    return;
                }
                catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < attempts)
                {
                    Thread.Sleep(delayMilliseconds);
                }
            }
        }
    }
}
