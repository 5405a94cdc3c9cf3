using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utilities
{
    public static class EnumerableZip
    {
        /// <summary>
        /// Zip of three sequences, as long as the shortest.
        /// </summary>
        public static IEnumerable<TResult> ZipThree<TFirst, TSecond, TThird, TResult>(this IEnumerable<TFirst> first,
            IEnumerable<TSecond> second, IEnumerable<TThird> third, Func<TFirst, TSecond, TThird, TResult> resultSelector)
        {
            // The using blocks dispose all three enumerators however enumeration ends, including
            // when the caller stops early.
            using (var a = first.GetEnumerator())
            using (var b = second.GetEnumerator())
            using (var c = third.GetEnumerator())
            {
                // Short-circuit order: once first ends, second and third are not advanced. If a
                // later sequence is the shortest, the earlier ones have already moved one item
                // past.
                while (a.MoveNext() && b.MoveNext() && c.MoveNext())
                {
                    yield return resultSelector(a.Current, b.Current, c.Current);
                }
            }
        }
    }
}
