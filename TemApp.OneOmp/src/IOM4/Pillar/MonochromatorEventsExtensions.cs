// The one-handler subscription to the monochromator's StateChanged event that Monochromator2 calls.
using System;
using Core.Shared.Utilities.Extensions;
using IomMonochromatorRCW;

namespace TemApp.OneOmp.IOM4.Pillar
{
    internal static class MonochromatorEventsExtensions
    {
        /// <summary>Subscribes <paramref name="handler"/> to StateChanged now; disposing the result unsubscribes.</summary>
        public static IDisposable Associate(this IMonochromatorEvents_Event events, MonochromatorStateChangedHandler handler)
            => events.Associate(e => e.StateChanged += handler, e => e.StateChanged -= handler);
    }
}
