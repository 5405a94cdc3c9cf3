using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Keeps at most a fixed number of disposable values; adding beyond that drops the oldest.
    /// Values are handed out as counted references, so a dropped value lives on until its last
    /// user is done with it.
    /// </summary>
    public sealed class FixedSizeCache<TKey, TValue> : IDisposable where TValue : IDisposable
    {
        private readonly int _size;
        private readonly Dictionary<TKey, ReferenceCounted<TValue>> _values = new Dictionary<TKey, ReferenceCounted<TValue>>();
        private readonly LinkedList<TKey> _order = new LinkedList<TKey>();
        private readonly object _lock = new object();

        public FixedSizeCache(int size)
        {
            _size = size;
        }

        public bool ContainsKey(TKey key)
        {
            lock (_lock)
            {
                return _values.ContainsKey(key);
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (_lock)
            {
                if (_values.TryGetValue(key, out var existing))
                {
                    _order.Remove(key);
                    existing.Dispose();
                }

                _values[key] = new ReferenceCounted<TValue>(value);
                _order.AddLast(key);

                while (_order.Count > _size)
                {
                    var oldest = _order.First.Value;
                    _order.RemoveFirst();
                    _values[oldest].Dispose();
                    _values.Remove(oldest);
                }
            }
        }

        /// <summary>
        /// A counted reference on the cached value, to be disposed by the caller.
        /// </summary>
        public ReferenceCounted<TValue> GetValue(TKey key)
        {
            lock (_lock)
            {
                return _values[key].AddReference();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                foreach (var value in _values.Values)
                {
                    value.Dispose();
                }

                _values.Clear();
                _order.Clear();
            }
        }
    }
}
