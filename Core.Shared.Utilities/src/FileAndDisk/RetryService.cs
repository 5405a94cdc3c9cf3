/*
 * Runs file open, create, read and write calls on the thread pool and retries each one after a
 * failure. All four go through RetryAsync, which repeats the operation after a fixed delay from
 * FileCopyConfiguration. It stops when the operation succeeds or the token is cancelled, or it
 * throws RetryException wrapping the last error once RetryLimit retries are used up. A hook set
 * through ITestRetryService runs before each delay.
 */
namespace Core.Shared.Utilities.FileAndDisk
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Interfaces.FileAndDisk;

    /// <summary>
    /// Implementation of a <see cref="IRetryService"/> with configurable retry policy.
    /// </summary>
    public sealed class RetryService : IRetryService, ITestRetryService
    {
        private FileCopyConfiguration Configuration { get; }
        private Action PreRetryDelayAction { get; set; }

        public RetryService(FileCopyConfiguration configuration)
        {
            Configuration = configuration;
        }

        public async Task<Stream> OpenAsync(string path, CancellationToken cancellationToken)
        {
            // Every attempt constructs a new FileStream. The share mode comes from configuration
            // and is FileShare.None when left unset.
            return await RetryAsync(() => Task.Run(() => new FileStream(path, FileMode.Open, FileAccess.Read, Configuration.SourceShareMode), cancellationToken), cancellationToken);
        }

        public async Task<Stream> CreateAsync(string path, CancellationToken cancellationToken)
        {
           return await RetryAsync(() => Task.Run(() => new FileStream(path, FileMode.Create, FileAccess.Write, Configuration.DestinationShareMode), cancellationToken), cancellationToken);
        }

        public async Task<int> ReadAsync(Stream input, byte[] buffer, CancellationToken cancellationToken)
        {
            // Returns the number of bytes read, which can be less than buffer.Length, and 0 at end
            // of stream.
            return await RetryAsync(() => Task.Run(() => input.Read(buffer, 0, buffer.Length), cancellationToken), cancellationToken);
        }

        public async Task WriteAsync(Stream output, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            await RetryAsync(() => Task.Run(() =>
            {
                output.Write(buffer, 0, count);
                // The count is returned only so the write fits RetryAsync's Func<Task<T>> shape.
                return count;
            }, cancellationToken), cancellationToken);
        }

        private async Task<T> RetryAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
        {
            var retryCount = 0;
            var retryElapsedMilliseconds = (int) Configuration.RetryElapsedMilliseconds;

            while (true)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    return await operation();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, including a cancelled Task.Run, is rethrown at once and never
                    // counts as a retry.
                    throw;
                }
                catch (Exception ex)
                {
                    // RetryLimit counts retries, not attempts. With 3, attempts 1 to 3 fail and
                    // each waits; the 4th failure makes retryCount 4 and throws, after 6000 ms of
                    // waiting at the default delay. A limit of 0 allows exactly one attempt.
                    if (++retryCount > Configuration.RetryLimit)
                    {
                        throw new RetryException("Retry operation limit reached.", ex);
                    }

                    PreRetryDelayAction?.Invoke();

                    // A cancellation during the wait leaves the catch block as an
                    // OperationCanceledException.
                    await Task.Delay(retryElapsedMilliseconds, cancellationToken);
                }
            }
        }

        Action ITestRetryService.PreRetryDelayAction
        {
            get => PreRetryDelayAction;
            set => PreRetryDelayAction = value;
        }
    }
}
