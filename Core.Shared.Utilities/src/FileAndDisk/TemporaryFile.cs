using Core.Shared.Utilities.Dispose;
using System.IO;

namespace Core.Shared.Utilities.FileAndDisk
{
    /// <summary>
    /// Represents a temporary file which is deleted when disposed.
    /// </summary>
    public sealed class TemporaryFile : DisposableObjectBase
    {
        /// <summary>
        /// Gets the file stream to keep the file open.
        /// </summary>
        private FileStream FileStream { get; }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TemporaryFile"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="fileSize">Size of the file.</param>
        /// <param name="fileShare">The file share.</param>
        /// <param name="keepFileOpen">If set to <c>true</c> the file stream is kept open;
        /// otherwise, the file stream is closed.</param>
        public TemporaryFile(string fileName, long fileSize, FileShare fileShare = FileShare.None, bool keepFileOpen = false)
        {
            FileName = fileName;
            // FileMode.Create truncates any existing file of the same name.
            var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, fileShare);
            // Only reserves the length. Nothing is written here.
            fs.SetLength(fileSize);

            // When the file is closed, FileStream stays null and Dispose only deletes the file.
            // Other code can open it in the meantime.
            if (keepFileOpen == false)
            {
                fs.Dispose();
                return;
            }

            FileStream = fs;
        }

        /// <inheritdoc />
        /// <summary>
        /// Disposes the FileStream and deletes the temporary file.
        /// </summary>
        /// <param name="disposing">The disposing.</param>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            // The file is deleted only by an explicit Dispose. The finalizer passes false and
            // leaves it on disk.
            if (disposing)
            {
                // The own handle is closed first so it does not hold the file during the delete.
                FileStream?.Dispose();

                // A file already removed by someone else is not treated as an error.
                if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                }
            }

            base.Dispose(disposing);
        }
    }
}
