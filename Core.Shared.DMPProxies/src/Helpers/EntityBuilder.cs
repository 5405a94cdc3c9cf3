/*
 * Builds numbered entities in memory. Instance returns a fresh builder on each read. Seed sets the
 * count and name prefix, WithParent optionally supplies parents whose ids are handed out in turn,
 * and Build creates the entities into a buffer and returns them cast to the requested type. Seed
 * clears the buffer and the parents, so it must come before WithParent and Build in a chain.
 */
namespace Core.Shared.DMPProxies.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Core.Shared.DMPProxies.Models;

    public sealed class EntityBuilder
    {
        private int NrOfEntities { get; set; }
        private string NamePrefix { get; set; }

        private IList<EntityBaseModel> ParentCollection { get; set; }

        /// <summary>
        /// A new object on every read, so a chain must keep using the returned instance; two reads
        /// of Instance share nothing.
        /// </summary>
        public static EntityBuilder Instance => new EntityBuilder();

        private List<EntityBaseModel> Buffer { get; } =
            new List<EntityBaseModel>();

        private EntityBuilder()
        {
        }

        public EntityBuilder Seed(int total, string namePrefix = null)
        {
            this.Buffer.Clear();
            this.NrOfEntities = total;
            this.NamePrefix = namePrefix ?? string.Empty;
            this.ParentCollection = null;
            return this;
        }

        public EntityBuilder WithParent<T>(IEnumerable<T> parentCollection) 
            where T : EntityBaseModel
        {
            // Copied into a list so the seeding loop can index parents by position; the list must
            // not be empty, because its Count is used as a modulo divisor.
            this.ParentCollection = parentCollection.Cast<EntityBaseModel>().ToList();
            return this;
        }

        public IList<EntityBaseModel> Build()
        {
            return this.Build<EntityBaseModel>();
        }

        public IList<T> Build<T>(Action<(T newObject, int index)> customInitializer = null) where T : EntityBaseModel, new()
        {
            // Call Seed before each Build: the buffer is only cleared there, and a second Build
            // appends another batch to the first.
            this.Seed(customInitializer);
            return this.Buffer.Cast<T>().ToList();
        }

        private void Seed<T>(Action<(T newObject, int index)> customInitializer) 
            where T : EntityBaseModel, new()
        {
            for (var i = 0; i < this.NrOfEntities; i++)
            {
                // parent id resolution
                var parentId = string.Empty;
                if (this.ParentCollection != null)
                {
                    // Parents are assigned in turn, e.g. 3 parents and 7 entities give indexes 0
                    // to 6 the parents 0,1,2,0,1,2,0.
                    parentId = this.ParentCollection[i % this.ParentCollection.Count].Id;
                }

                // Ids are 1-based strings, so the first entity gets "1".
                var id = (i + 1).ToString();

                var newEntity = this.CreateEntity<T>(i, id, parentId);

                // The initializer runs after the defaults are set, so it can overwrite any of
                // them, and it receives the zero-based index.
                customInitializer?.Invoke((newEntity, i));

                this.Buffer.Add(newEntity);
            }
        }

        private T CreateEntity<T>(int index, string id, string parentId) 
            where T : EntityBaseModel, new()
        {
            // The name is the prefix, or the type name when the prefix is blank, followed by the
            // 1-based index padded to five digits, e.g. index 0 of SampleModel gives "SampleModel
            // 00001".
            var result = new T
            {
                ParentId = parentId,
                Id = id,
                Name = string.IsNullOrWhiteSpace(this.NamePrefix)
                    ? typeof(T).Name + $" {index + 1:D5}"
                    : this.NamePrefix + $" {index + 1:D5}",
                CreatorName = nameof(EntityBuilder),
                CreationDate = DateTime.UtcNow,
                UpdateDate = DateTime.UtcNow
            };
            return result;
        }
    }
}
