using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WelterenMineralModel.Reporting
{
    public static class ConcurrentBagExtensions
    {
        public static void AddFromEnumerable<T>(this ConcurrentBag<T> bag, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                bag.Add(item);
            }
        }

        /// <summary>
        /// Same as AddFromEnumerable. Items go in one at a time, so another thread may see only
        /// part of them.
        /// </summary>
        public static void AddRange<T>(this ConcurrentBag<T> bag, IEnumerable<T> items)
        {
            bag.AddFromEnumerable(items);
        }
    }
}
