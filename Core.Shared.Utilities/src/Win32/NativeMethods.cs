/*
 * Reads a disk's total size and free space through the Win32 GetDiskFreeSpaceEx call for a given
 * path.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Core.Shared.Utilities.Win32
{
	//
	// No safe handles in this class. 
	// See CA 1901 https://docs.microsoft.com/en-us/visualstudio/code-quality/ca1901-p-invoke-declarations-should-be-portable?view=vs-2017
	// and CA 2101 https://docs.microsoft.com/en-us/visualstudio/code-quality/ca2101-specify-marshaling-for-p-invoke-string-arguments?view=vs-2017
	public static class NativeMethods
	{
        [DllImport("kernel32.dll")]
        private static extern bool GetDiskFreeSpaceEx(string path, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

        public static (UInt64 Total, UInt64 Free) GetFreeDiskSpace(string path)
        {
            // The count available to the caller is discarded, so Free is the disk's total free
            // space, which quotas can make larger than what the user may use. On failure both
            // values are 0.
            if (GetDiskFreeSpaceEx(path, out ulong _, out ulong total, out ulong free) == false)
                return (0, 0);

            return (total, free);
        }
    }
}
