namespace Core.Shared.Utilities.Interfaces.FileAndDisk
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Copies a file.
    /// </summary>
    public interface IFileCopyService
    {
        /// <summary>
        /// Copies source to destination, reporting the bytes written so far; returns the bytes copied.
        /// </summary>
        Task<long> CopyAsync(FileItem source, FileItem destination, IProgress<long> progress, CancellationToken cancellationToken);
    }
}
