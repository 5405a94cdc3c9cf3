using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension methods for <see cref="IEnumerable" /> and related types.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Returns a string which presents the items as string array with the given delimiter.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="delimiter">The delimiter.</param>
        /// <returns></returns>
        public static string ToDelimitedString(this IEnumerable collection, string delimiter = ", ")
        {
            // A null collection gives an empty string instead of throwing. An empty collection
            // also gives "".
            if (collection == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            var first = true;

            // The delimiter goes only between items, e.g. [1, 2, 3] gives "1, 2, 3". Null items
            // add nothing but still get a delimiter.
            foreach (var item in collection)
            {
                if (!first)
                {
                    sb.Append(delimiter);
                }

                sb.Append(item);

                if (first)
                {
                    first = false;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Converts a delimited value to a list of strings. Trims and removed empty strings.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="delimiter">The delimiter.</param>
        /// <returns></returns>
        public static IEnumerable<string> ToCollection(this string value, char delimiter = ',')
        {
            // Evaluated lazily, per enumeration. Example: " a, ,b,," gives ["a", "b"].
            // Whitespace-only parts are dropped after trimming.
            return string.IsNullOrEmpty(value) ? Enumerable.Empty<string>() : value
                .Split(delimiter)
                .Select(x => x.Trim())
                .Where(y => !string.IsNullOrEmpty(y));
        }

        /// <summary>
        /// Returns true if the collection is null or empty (Count == 0).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection">The collection.</param>
        /// <returns></returns>
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            // Safe on a null reference because extension methods can be called on null.
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// Adds the source to the dictionary.
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="range">The range.</param>
        /// <param name="replaceExistingValues">if set to <c>true</c> [replace existing values].</param>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> range, bool replaceExistingValues = false)
        {
            // A key already in the dictionary keeps its value unless replaceExistingValues is set.
            // With duplicate keys in range, the first wins by default and the last wins when
            // replacing.
            foreach (var item in range)
            {
                if (!dictionary.ContainsKey(item.Key))
                {
                    dictionary.Add(item.Key, item.Value);
                }
                else if (replaceExistingValues)
                {
                    dictionary[item.Key] = item.Value;
                }
            }
        }

        /// <summary>
        /// Splits the enumerable by the specified chunk size.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <param name="chunkSize">The chunk size.</param>
        /// <returns></returns>
        public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> source, int chunkSize)
        {
            // Lazy iterator: the source is read only while the result is enumerated, and only
            // once. Example: 5 items with chunkSize 2 gives chunks of 2, 2, 1. A chunkSize of zero
            // or less never matches the count, so everything comes back as one chunk.
            using (var sourceEnumerator = source.GetEnumerator())
            {
                var bucket = new List<T>();
                while (sourceEnumerator.MoveNext())
                {
                    bucket.Add(sourceEnumerator.Current);
                    if (bucket.Count == chunkSize)
                    {
                        yield return bucket;
                        // A new list rather than Clear, because the caller still holds the list
                        // just yielded.
                        bucket = new List<T>();
                    }
                }
                // Yields the shorter remainder. An empty source yields no chunks.
                if (bucket.Any())
                {
                    yield return bucket;
                }
            }
        }
    }
}
