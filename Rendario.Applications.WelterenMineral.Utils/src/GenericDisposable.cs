/*
 * Wraps an action as an IDisposable; a null action makes Dispose do nothing.
 */
using System;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Runs the given action once, when disposed.
    /// </summary>
    public sealed class GenericDisposable : IDisposable
    {
        private Action _onDispose;

        public GenericDisposable(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            var onDispose = _onDispose;
            // The field is cleared before the call, so a repeated or re-entrant Dispose finds null
            // and skips the action.
            _onDispose = null;
            onDispose?.Invoke();
        }
    }
}
