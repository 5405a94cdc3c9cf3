/*
 * Creates a KeyValuePair, letting the compiler infer both type arguments from the values.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class KeyValuePair
    {
        public static KeyValuePair<TKey, TValue> Create<TKey, TValue>(TKey t, TValue u)
        {
            var myKvp = new KeyValuePair<TKey, TValue>(t, u);
            return myKvp;
        }
    }
}
