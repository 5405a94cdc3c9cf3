/*
 * Collection helpers, plus an adapter that puts a read-only view with an extra long count over an
 * ICollection.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class CollectionExtension
    {
        /// <summary>
        /// The step is items per wanted item, for example 10 items and count 4 give 2.5; asking for
        /// more items than exist, such as count 20, gives 0.5, which is raised to 1.
        /// </summary>
        public static IEnumerable<T> GetEvenlySpacedSubset<T>(this ICollection<T> list, int count)
        {
            var increment = (float)list.Count / count;
            var increment2 = System.Math.Max(1f, increment);
            return list.GetEvery(increment2);
        }

        /// <summary>
        /// An array is returned as the same instance, other lists are copied, and a null source
        /// gives null.
        /// </summary>
        public static T[] ToArrayIfNotAlready<T>(this IReadOnlyList<T> source)
        {
            var array = source as T[];
            if (array == null)
                array = source?.ToArray();

            return array;
        }

        public static long[] ToLongArray(this int[] source)
        {
            var longArray = new long[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                longArray[i] = source[i];
            }
            return longArray;
        }
        /// <summary>
        /// Wrap collection in an interface that can give a long count
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static IReadOnlyCollectionLong<T> AsReadOnlyCollectionLong<T>(this ICollection<T> collection)
        {
            return new ReadOnlyCollectionAdapter<T>(collection);
        }

        /// <summary>
        /// Null stays null, and a collection that already implements IReadOnlyCollection is
        /// returned unwrapped.
        /// </summary>
        public static IReadOnlyCollection<T> AsReadOnlyCollection<T>(this ICollection<T> collection)
        {
            if (collection == null)
                return null;
            return (collection as IReadOnlyCollection<T>) ?? new ReadOnlyCollectionAdapter<T>(collection);
        }



    }

    /// <summary>
    /// Holds a reference to the wrapped collection rather than a copy, so later changes to it show
    /// through Count and enumeration.
    /// </summary>
    public class ReadOnlyCollectionAdapter<T> : IReadOnlyCollectionLong<T>
    {
        private readonly ICollection<T> _list;
        
        public ReadOnlyCollectionAdapter(ICollection<T> list)
        {
            _list = list;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public int Count => _list.Count;

        public long LongCount => _list.LongCount();
    }
}
