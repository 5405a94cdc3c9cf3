using Core.Shared.Utilities.Interfaces.FileAndDisk;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.FileAndDisk
{
    /// <summary>
    /// Copies a file by using streams.
    /// </summary>
    public sealed class StreamCopyService : IFileCopyService
    {
        /// <summary>
        /// Gets the implementation of the retry strategy.
        /// </summary>
        private IRetryService Retry { get; }

        /// <summary>
        /// Gets the file copy configuration.
        /// </summary>
        private FileCopyConfiguration Configuration { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamCopyService"/> class.
        /// </summary>
        /// <param name="retry">The implementation of a retry strategy.</param>
        /// <param name="configuration">The configuration.</param>
        public StreamCopyService(IRetryService retry, FileCopyConfiguration configuration)
        {
            Retry = retry;
            Configuration = configuration;
        }

        /// <inheritdoc />
        public async Task<long> CopyAsync(FileItem source, FileItem destination, IProgress<long> progress, CancellationToken cancellationToken)
        {
            // Throw exception when user requested cancellation.
            cancellationToken.ThrowIfCancellationRequested();

            // The buffers:
            var buffers = new[] { new byte[Configuration.BufferSize], new byte[Configuration.BufferSize] };
            // Two buffers alternate, so one fills from the next read while the previous write
            // still uses the other. A buffer is refilled only after the write that used it has
            // been awaited.
            var bufferIndex = 0;

            var totalBytesWritten = 0L;
            using (var input = await Retry.OpenAsync(source.FilePath, cancellationToken)
                .ConfigureAwait(false))
            using (var output = await Retry.CreateAsync(destination.FilePath, cancellationToken))
            {
                // Starts completed so the first await in the loop returns at once.
                var writeTask = Task.CompletedTask;
                int bytesRead;
                // The loop ends when a read returns 0. An empty source makes no writes and returns
                // 0.
                while ((bytesRead = await Retry.ReadAsync(input, buffers[bufferIndex], cancellationToken)) > 0)
                {
                    // Wait for the previous write to complete.
                    await writeTask;

                    // Let the caller know we have already finished writing out the previous buffer.
                    totalBytesWritten += bytesRead;
                    progress?.Report(totalBytesWritten);

                    // Checked after the previous write has been awaited, so no write is left
                    // running when this throws.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Kick off the asynchronous write operation.
                    writeTask = Retry.WriteAsync(output, buffers[bufferIndex], bytesRead, cancellationToken);

                    // And switch the buffer to the other one.
                    bufferIndex = (bufferIndex + 1) % 2;
                }

                // Wait for the final write to finish.
                await writeTask;
            }

            // Once every write has been awaited, this equals the number of bytes read from the
            // source.
            return totalBytesWritten;
        }
    }
}
