using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class ListExtensions
    {
        /// <summary>
        /// Works like a ZIP lock.
        /// </summary>
        /// <param name="collections">List of lists to iterate over in parallel</param>
        /// <param name="resultSelector">Function called for each object</param>
        public static IEnumerable<TResult> ZipFunction<T, TResult>(
            this List<List<T>> collections,
            Func<T[], TResult> resultSelector)
        {
            // The iterator is lazy, so an empty outer list throws here only on the first MoveNext.
            collections[0].Count();
            collections.ForEach(c => { });

            var enumerators = collections.Select(s => (IEnumerator<T>)s.GetEnumerator()).ToArray();
            // Stops as soon as any list runs out, so lists of 3 and 5 items give 3 results. All
            // short-circuits, so the lists after the exhausted one are not advanced.
            while (enumerators.All(e => e.MoveNext()))
            {
                // Each call receives a new array with one element per list, in list order.
                yield return resultSelector.Invoke(enumerators.Select(e => e.Current).ToArray());
            }
        }
    }
}
