using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils.Collections
{
    /// <summary>
    /// A table of values addressed by a pair of keys (row and column).
    /// </summary>
    public class TwoKeyDictionary<TKey1, TKey2, TValue>
    {
        private readonly Dictionary<TKey1, Dictionary<TKey2, TValue>> _data = new Dictionary<TKey1, Dictionary<TKey2, TValue>>();

        public TValue this[TKey1 key1, TKey2 key2]
        {
            get => _data[key1][key2];
            set
            {
                if (!_data.TryGetValue(key1, out var row))
                {
                    row = new Dictionary<TKey2, TValue>();
                    _data[key1] = row;
                }

                row[key2] = value;
            }
        }

        public IEnumerable<TKey1> Keys1 => _data.Keys;

        /// <summary>
        /// Every second key that holds a value in any row, each once.
        /// </summary>
        public IEnumerable<TKey2> Keys2 => _data.Values.SelectMany(row => row.Keys).Distinct();

        /// <summary>
        /// The values of one row with their second keys; none when the row is unknown.
        /// </summary>
        public IEnumerable<KeyValuePair<TKey2, TValue>> WithKey1(TKey1 key1)
        {
            return _data.TryGetValue(key1, out var row) ? row : Enumerable.Empty<KeyValuePair<TKey2, TValue>>();
        }
    }
}
