/*
 * Gets the free bytes available to the user and the total bytes for a path's volume from
 * NativeMethods.GetFreeDiskSpace on the thread pool, on Windows only.
 */
namespace Core.Shared.Utilities.FileAndDisk
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Interfaces.FileAndDisk;
    using Win32;

    public sealed class FreeSpaceProvider : IFreeSpaceProvider
    {
        public Task<(ulong FreeBytesAvailableToUser, ulong TotalNumberOfBytes)> GetFreeSpaceAsync(string path)
        {
            // The exception is thrown synchronously, so callers on other platforms see it at the
            // call rather than at await.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("GetFreeSpace() is not supported for " + RuntimeInformation.OSDescription);
            }

            return Task.Run(() => NativeMethods.GetFreeDiskSpace(path));
        }
    }
}
