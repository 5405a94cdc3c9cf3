/*
 * Lazily yields each node from First to the end, giving callers the nodes with their links instead
 * of bare values.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class LinkedListExtensions
    {
        public static IEnumerable<LinkedListNode<T>> EnumerateNodes<T>(this LinkedList<T> list)
        {
            var node = list.First;
            while (node != null)
            {
                yield return node;
                node = node.Next;
            }
        }
    }
}
