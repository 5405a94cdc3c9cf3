/*
 * Keeps a one-to-one mapping in two dictionaries, one per direction, so a value can be found from
 * either side. Each add and remove updates both dictionaries.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils.Collections
{
    public class BidirectionalDictionary<T1, T2>
    {
        public void Add(T1 t1, T2 t2)
        {
            // Forward is written first. A duplicate t1 throws before anything changes, but a
            // duplicate t2 throws only after Forward already holds the new pair.
            Forward.Add(t1, t2);
            Reverse.Add(t2, t1);
        }

        public Dictionary<T1, T2> Forward { get; } = new Dictionary<T1, T2>();
        public Dictionary<T2, T1> Reverse { get; } = new Dictionary<T2, T1>();

        /// <summary>
        /// Finds the partner value through Forward and removes both entries. It throws
        /// KeyNotFoundException when the key is absent.
        /// </summary>
        public void RemoveForward(T1 key)
        {
            if (Forward.TryGetValue(key, out T2 value))
            {
                Forward.Remove(key);
                Reverse.Remove(value);
            }
            else
            {
                throw new KeyNotFoundException("Cannot find the requisite key to remove");
            }
        }

        public void RemoveReverse(T2 reverseKey)
        {
            if (Reverse.TryGetValue(reverseKey, out T1 value))
            {
                Forward.Remove(value);
                Reverse.Remove(reverseKey);
            }
            else
            {
                throw new KeyNotFoundException("Cannot find the requisite key to remove");
            }
        }
    }
}
