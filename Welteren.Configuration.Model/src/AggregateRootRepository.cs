/*
 * Adapts an entity set of JSON-backed aggregate roots into a repository of plain values: reads
 * unwrap Value, writes wrap items in new entities, and nothing is written until the owning context
 * saves.
 */
namespace Welteren.Configuration.Model
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;

    internal class AggregateRootRepository<TDbSet, T> : IAggregateRootRepository<T>
        where TDbSet : AggregateRoot<T>, new()
        where T : class
    {
        private readonly DbSet<TDbSet> _dbSet;        

        public AggregateRootRepository(DbSet<TDbSet> dbSet)
        {
            _dbSet = dbSet;
        }

        public T Get(Guid id)
        {
            // Find returns null for an unknown id, which becomes a null result here.
            var entity = _dbSet.Find(id);
            return entity == null ? null : entity.Value;
        }

        public IEnumerable<T> GetAll()
        {
            return _dbSet.AsEnumerable().Select(ar => ar.Value);
        }

        public void Store(Guid id, T item)
        {
            // The database is checked for the id, and an existing row makes Store throw.
            if (_dbSet.Any(x => x.Id == id))
            {
                throw new Exception("The item already exists");
            }

            var entity = _dbSet.Create();

            // SerializedValue is read from Value when the context saves, so setting Id and Value
            // after Add still takes effect.
            _dbSet.Add(entity);
            entity.Id = id;
            entity.Value = item;
        }

        public void Delete(Guid id)
        {
            // An unknown id is ignored.
            var entity = _dbSet.Find(id);
            if (entity != null)
            {
                _dbSet.Remove(entity);
            }
        }
    }
}
