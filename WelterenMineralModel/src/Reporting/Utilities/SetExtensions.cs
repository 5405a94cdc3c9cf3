using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils.Types
{
    public static class SetExtensions
    {
        /// <summary>
        /// Items already in the set, and repeated items, are ignored as ISet.Add does.
        /// </summary>
        public static void AddRange<T>(this ISet<T> set, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                set.Add(item);
            }
        }

        /// <summary>
        /// Adds the item to the key's set, starting the set when the key has none.
        /// </summary>
        public static void AddToSet<TKey, T>(this IDictionary<TKey, HashSet<T>> sets, TKey key, T item)
        {
            if (!sets.TryGetValue(key, out var set))
            {
                sets[key] = set = new HashSet<T>();
            }
            set.Add(item);
        }

        /// <summary>
        /// The key's set is created even when items is empty.
        /// </summary>
        public static void AddToSet<TKey, T>(this IDictionary<TKey, HashSet<T>> sets, TKey key, IEnumerable<T> items)
        {
            if (!sets.TryGetValue(key, out var set))
            {
                sets[key] = set = new HashSet<T>();
            }
            set.AddRange(items);
        }
    }
}
