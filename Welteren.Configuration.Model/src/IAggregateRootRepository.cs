/*
 * Get, list, store and delete contract for values keyed by Guid, implemented over an entity set.
 */
namespace Welteren.Configuration.Model
{
    using System;
    using System.Collections.Generic;

    public interface IAggregateRootRepository<T>
    {
        T Get(Guid id);

        IEnumerable<T> GetAll();

        void Store(Guid id, T item);

        void Delete(Guid id);
    }
}
