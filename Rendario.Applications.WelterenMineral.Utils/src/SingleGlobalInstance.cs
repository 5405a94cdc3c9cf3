using System;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Holds a machine-wide named mutex for its lifetime, so only one process at a time works on the
    /// named resource. Throws TimeoutException when the mutex is not had within the timeout.
    /// </summary>
    public sealed class SingleGlobalInstance : IDisposable
    {
        private readonly Mutex _mutex;
        private bool _hasHandle;

        public SingleGlobalInstance(string name, int timeoutMilliseconds)
        {
            // A mutex name may not hold a backslash past the Global\ prefix.
            _mutex = new Mutex(false, "Global\\" + name.Replace('\\', '_').Replace('/', '_'));
            try
            {
                _hasHandle = _mutex.WaitOne(timeoutMilliseconds < 0 ? Timeout.Infinite : timeoutMilliseconds, false);
            }
            catch (AbandonedMutexException)
            {
                _hasHandle = true;
            }

            if (!_hasHandle)
            {
                _mutex.Dispose();
                throw new TimeoutException("Timeout waiting for exclusive access on " + name);
            }
        }

        public void Dispose()
        {
            if (_hasHandle)
            {
                _mutex.ReleaseMutex();
                _hasHandle = false;
            }

            _mutex.Dispose();
        }
    }
}
