/*
 * Adds a 64-bit count to IReadOnlyCollection, for collections that may hold more than int.MaxValue
 * items.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public interface IReadOnlyCollectionLong<out T>: IReadOnlyCollection<T>
    {
        long LongCount { get; }
    }
}
