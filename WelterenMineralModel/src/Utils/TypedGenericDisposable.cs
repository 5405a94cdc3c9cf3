using System;

namespace Rendario.Applications.WelterenMineral.Utils.Disposable
{
    /// <summary>
    /// Holds a value and runs the given action once, when disposed.
    /// </summary>
    public sealed class TypedGenericDisposable<T> : IDisposable
    {
        private Action _onDispose;

        public TypedGenericDisposable(T value, Action onDispose)
        {
            Value = value;
            _onDispose = onDispose;
        }

        public T Value { get; }

        public void Dispose()
        {
            var onDispose = _onDispose;
            _onDispose = null;
            onDispose?.Invoke();
        }
    }
}
