using System;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils.Disposable
{
    /// <summary>
    /// Holds the read lock of a reader/writer lock until disposed.
    /// </summary>
    public sealed class DisposableReadLock : IDisposable
    {
        private ReaderWriterLockSlim _lock;

        public DisposableReadLock(ReaderWriterLockSlim readerWriterLock)
        {
            readerWriterLock.EnterReadLock();
            _lock = readerWriterLock;
        }

        public void Dispose()
        {
            _lock?.ExitReadLock();
            _lock = null;
        }
    }

    /// <summary>
    /// Holds the write lock of a reader/writer lock until disposed.
    /// </summary>
    public sealed class DisposableWriteLock : IDisposable
    {
        private ReaderWriterLockSlim _lock;

        public DisposableWriteLock(ReaderWriterLockSlim readerWriterLock)
        {
            readerWriterLock.EnterWriteLock();
            _lock = readerWriterLock;
        }

        public void Dispose()
        {
            _lock?.ExitWriteLock();
            _lock = null;
        }
    }
}
