using System;
using System.IO;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// This is to work around a bug in TIFFLIB that does not allow it
    /// to open for RW if it is already open for R.
    /// </summary>
    public class EnsureFileHasReadWriteAccess : IDisposable
    {
        private FileStream _fileStream;

        public EnsureFileHasReadWriteAccess(string filename)
        {
            // ReadWrite sharing lets other handles, readers or writers, still open the file while
            // this handle is held.
            _fileStream = File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        public void Dispose()
        {
            // Repeat calls to Dispose return here, because the stream is cleared after the first
            // close.
            if (_fileStream == null)
            {
                return;
            }

            _fileStream.Close();
            _fileStream = null;
        }
    }
}
