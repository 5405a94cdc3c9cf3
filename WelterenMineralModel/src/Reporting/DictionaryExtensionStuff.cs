using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace WelterenMineralModel.Reporting
{
    static class DictionaryExtensionStuff
    {
        /// <summary>
        /// Adds the value onto the stored total in place. On first use a new object holding the value
        /// is stored, so later additions leave the caller's object alone.
        /// </summary>
        public static void AddToTotal<TKey, T>(this IDictionary<TKey, T> dict, TKey key, T value) where T : StronglyTypedDouble<T>, new()
        {
            if (dict.TryGetValue(key, out var trait))
            {
                trait.Add(value);
            }
            else
            {
                trait = StronglyTypedDouble<T>.Zero();
                trait.Add(value);
                dict[key] = trait;
            }
        }
    }
}
