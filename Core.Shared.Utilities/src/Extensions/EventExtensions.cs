using Core.Shared.Utilities.Dispose;
using System;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extensions for the <see cref="EventHandler"/> class.
    /// </summary>
    public static class EventExtensions
    {
        /// <summary>
        /// Allows create a subscription and a cleanup action to remove the subscription.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="publisher">The publisher.</param>
        /// <param name="addSubscription">The add subscription.</param>
        /// <param name="removeSubscription">The remove subscription.</param>
        /// <returns></returns>
        public static IDisposable Associate<T>(this T publisher, Action<T> addSubscription, Action<T> removeSubscription)
        {
            // Subscribes immediately on this call. Disposing the result unsubscribes once, on the
            // same publisher.
            return new DisposableAction(() => { addSubscription(publisher); }, () => { removeSubscription(publisher); });
        }
    }
}
