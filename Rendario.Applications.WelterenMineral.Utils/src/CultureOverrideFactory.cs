using System;
using System.Globalization;
using System.Threading;


namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Hooks a dispose that overrides the current thread Culture - and restores the original culture
    /// when the disposable object is disposed
    /// </summary>
    public class CultureOverrideFactory
    {
        /// <summary>
        /// Dispose on the same thread that called this. Nested overrides must be disposed in
        /// reverse order to end on the original culture.
        /// </summary>
        public static IDisposable GetRequestedCulture(CultureInfo requestedCulture)
        {
            var originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = requestedCulture;
            return new GenericDisposable(() => Thread.CurrentThread.CurrentCulture = originalCulture);
        }

        public static IDisposable GetInvariantCulture()
        {
            return GetRequestedCulture(CultureInfo.InvariantCulture);
        }
    }
}
