/*
 * An IOException for a full disk whose HResult carries the disk-full code whichever constructor
 * made it, so handlers can test either the type or the HResult; Migrator throws it in place of
 * SQLite disk-full errors.
 */
using System.IO;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public class OutOfDiskSpaceException : IOException
    {
        //https://docs.microsoft.com/en-us/windows/win32/seccrypto/common-hresult-values?redirectedfrom=MSDN
        public const int HR_ERROR_DISK_FULL = unchecked((int) 0x80070070);

        public OutOfDiskSpaceException()
        {
            HResult = HR_ERROR_DISK_FULL;
        }

        public OutOfDiskSpaceException(string message)
            : base(message)
        {
            HResult = HR_ERROR_DISK_FULL;
        }

        public OutOfDiskSpaceException(string message, System.Exception innerException)
            : base(message, innerException)
        {
            HResult = HR_ERROR_DISK_FULL;
        }
    }
}
