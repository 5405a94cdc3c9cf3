using System;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// One counted handle on a shared disposable object. Each handle is disposed once; the object
    /// itself is disposed when the last handle goes.
    /// </summary>
    public sealed class ReferenceCounted<T> : IDisposable where T : IDisposable
    {
        private sealed class Counter
        {
            public int Count;
            public T Object;
        }

        private readonly Counter _counter;
        private int _disposed;

        public ReferenceCounted(T obj) : this(new Counter { Count = 1, Object = obj })
        {
        }

        private ReferenceCounted(Counter counter)
        {
            _counter = counter;
        }

        public T Object => _counter.Object;

        /// <summary>
        /// A new handle on the same object; the object lives until it is disposed too.
        /// </summary>
        public ReferenceCounted<T> AddReference()
        {
            Interlocked.Increment(ref _counter.Count);
            return new ReferenceCounted<T>(_counter);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && Interlocked.Decrement(ref _counter.Count) == 0)
            {
                _counter.Object?.Dispose();
            }
        }
    }
}
