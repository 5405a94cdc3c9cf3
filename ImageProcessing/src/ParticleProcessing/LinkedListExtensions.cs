using System.Collections.Generic;

namespace ImageProcessing.ParticleProcessing
{
    public static class LinkedListExtensions
    {
        /// <summary>
        /// Appends the items at the end of the list, in order.
        /// </summary>
        public static void AddRange<T>(this LinkedList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                list.AddLast(item);
            }
        }
    }
}
