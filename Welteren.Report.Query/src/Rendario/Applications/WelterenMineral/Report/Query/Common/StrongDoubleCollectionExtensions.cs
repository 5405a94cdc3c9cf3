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
                // Stores a new object holding the value, so later AddToTotal calls on this key
                // leave the caller's object alone.
                var total = StronglyTypedDouble<T>.Zero();
                total.Add(value);
                dictionary[key] = total;
            }
            else
            {
                // Adds into the stored instance, which belongs to the dictionary.
                covered.Add(value);
            }
        }
    }
}
