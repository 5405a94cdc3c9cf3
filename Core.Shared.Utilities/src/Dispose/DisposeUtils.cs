using System;

namespace Core.Shared.Utilities.Dispose
{
    /// <summary>
    /// Provides extensions for objects implementing the <see cref="IDisposable"/> interface.
    /// </summary>
    public static class DisposeUtils
    {
        /// <summary>
        /// Tries to dispose an object when it is an <see cref="IDisposable" />.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="instance">The instance.</param>
        /// <returns>Returns true if the instance was disposed</returns>
        public static bool TryDispose<T>(this T instance) where T: class
        {
            // A null instance or a non-disposable object is left untouched and gives false.
            if (instance is IDisposable disposable)
            {
                disposable.Dispose();
                return true;
            }

            return false;
        }
    }
}
