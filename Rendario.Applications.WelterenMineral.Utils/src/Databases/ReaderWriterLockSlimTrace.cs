using System;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// A ReaderWriterLockSlim whose read and write locks are taken as disposables: the lock is
    /// held until the returned object is disposed, on the thread that took it.
    /// </summary>
    public class ReaderWriterLockSlimTrace
    {
        private readonly ReaderWriterLockSlim _lock;

        public ReaderWriterLockSlimTrace(ReaderWriterLockSlim readerWriterLock)
        {
            _lock = readerWriterLock;
        }

        public IDisposable AcquireReadLock()
        {
            _lock.EnterReadLock();
            return new Releaser(_lock.ExitReadLock);
        }

        public IDisposable AcquireWriteLock()
        {
            _lock.EnterWriteLock();
            return new Releaser(_lock.ExitWriteLock);
        }

        private sealed class Releaser : IDisposable
        {
            private Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                // Released once, however often the holder is disposed.
                Interlocked.Exchange(ref _release, null)?.Invoke();
            }
        }
    }
}
