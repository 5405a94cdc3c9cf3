using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common
{
    public static class StrongDoubleCollectionExtensions
    {

        // sum up a collection of stongly typed doubles
        public static T Sum<T>(this IEnumerable<T> enumeration) where T : StronglyTypedDouble<T>, new()
        {
            // An empty or all-null sequence gives zero.
            var total = StronglyTypedDouble<T>.Zero();
            foreach (var o in enumeration.Where(o => o != null))
            {
                // Add changes total in place; total is a new object from Zero, so no input is
                // changed.
                total.Add(o);
            }
            return total;
        }

        // for building up dictionaries v.v.v. important.
        public static void AddToTotal<TKey, T>(this IDictionary<TKey, T> dictionary, TKey key, T value) where T : StronglyTypedDouble<T>, new()
        {
            if (!dictionary.TryGetValue(key, out var covered))
            {
                // Stores the caller's own object, so later AddToTotal calls on this key change
                // that object too.
                dictionary[key] = value;
            }
            else
            {
                // Adds into the stored instance, so the first value passed for a key gets modified
                // as well.
                covered.Add(value);
            }
        }
    }
}
