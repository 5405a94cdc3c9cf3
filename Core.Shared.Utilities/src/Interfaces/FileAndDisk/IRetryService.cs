/*
 * Declares stream open, create, read and write operations that implementations run under a retry
 * policy, each cancellable through its token.
 */
namespace Core.Shared.Utilities.Interfaces.FileAndDisk
{
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// File operations retried under a retry policy.
    /// </summary>
    public interface IRetryService
    {
        Task<Stream> OpenAsync(string path, CancellationToken cancellationToken);

        Task<Stream> CreateAsync(string path, CancellationToken cancellationToken);

        Task<int> ReadAsync(Stream input, byte[] buffer, CancellationToken cancellationToken);

        Task WriteAsync(Stream output, byte[] buffer, int count, CancellationToken cancellationToken);
    }
}
