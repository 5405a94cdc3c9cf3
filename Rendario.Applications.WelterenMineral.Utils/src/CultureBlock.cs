/*
 * Switches the calling thread to the invariant culture and returns a disposable that puts back the
 * culture the thread had before.
 */
using System;
using System.Globalization;
using System.Threading;


namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class CultureBlock
    {
        public static IDisposable UseInvariantCulture()
        {
            var oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            return new GenericDisposable(() => Thread.CurrentThread.CurrentCulture = oldCulture);
        }
    }
}
