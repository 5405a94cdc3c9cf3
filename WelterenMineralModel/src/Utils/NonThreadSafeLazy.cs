using System;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Computes its value on first use and keeps it; without any locking, so for one thread only.
    /// </summary>
    public sealed class NonThreadSafeLazy<T>
    {
        private Func<T> _factory;
        private T _value;

        public NonThreadSafeLazy(Func<T> factory)
        {
            _factory = factory;
        }

        public bool IsValueCreated => _factory == null;

        public T Value
        {
            get
            {
                if (_factory != null)
                {
                    _value = _factory();
                    _factory = null;
                }

                return _value;
            }
        }
    }
}
