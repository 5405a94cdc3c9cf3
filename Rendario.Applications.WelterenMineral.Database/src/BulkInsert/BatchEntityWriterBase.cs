using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Reflection;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;

namespace Rendario.Applications.WelterenMineral.Database.BulkInsert
{
    /// <summary>
    /// Inserts entities of one type through the context, inside the caller's transaction. Only the
    /// entities given are inserted: entities they reference are taken as already stored (each type
    /// has its own writer, run in order).
    /// </summary>
    public abstract class BatchEntityWriterBase<T> : IBatchEntityWriter<T> where T : class
    {
        private readonly DbContext _context;
        private readonly IDbTransaction _transaction;

        protected BatchEntityWriterBase(IXRayDbContext context, IDbTransaction transaction)
        {
            _context = (DbContext)context;
            _transaction = transaction;
        }

        public void WriteToDb(IEnumerable<T> entities)
        {
            using (var writer = StreamEntitiesToDatabase())
            {
                writer.AddRange(entities);
            }
        }

        public IStreamingDatabaseBulkWriter<T> StreamEntitiesToDatabase()
        {
            return new StreamingWriter(this);
        }

        private void Insert(IReadOnlyCollection<T> entities)
        {
            if (entities.Count == 0)
            {
                return;
            }
            // The references an entity's foreign keys stand for are left out while it is added: the entities they
            // point at are stored already, and may come from other contexts or no-tracking queries, which the
            // context cannot take. The foreign key values are written.
            var references = ForeignKeyReferences();
            var held = entities.Select(e => references.Select(r => r.GetValue(e)).ToArray()).ToList();
            foreach (var entity in entities)
            {
                references.ForEach(r => r.SetValue(entity, null));
            }

            // They are added through a context of their own on the caller's connection and transaction, let go with it:
            // the caller's context may be in use on another thread meanwhile (the element images' quantified elements are
            // written while the classification queries and writes through it), and a change tracker serves one thread at
            // a time. (Its lock is its own: the caller's context holds the database's.)
            var context = XRayDbContext.Factory((DbConnection)_context.Database.Connection, false, ((IXRayDbContext)_context).ConnectionMode,
                new Utils.ReaderWriterLockSlimTrace(new System.Threading.ReaderWriterLockSlim()));
            context.Database.UseTransaction((DbTransaction)_transaction);
            try
            {
                context.Set<T>().AddRange(entities);
                foreach (var related in context.ChangeTracker.Entries().Where(e => !(e.Entity is T)).ToList())
                {
                    // Parts of T's own row (entities split from the same table, e.g. a fragment's mask) are inserted with it.
                    if (SharesTable(related.Entity))
                    {
                        related.State = EntityState.Added;
                    }
                    else if (related.State == EntityState.Added)
                    {
                        related.State = EntityState.Unchanged;
                    }
                }
                context.SaveChanges();
            }
            finally
            {
                context.Dispose();
                var i = 0;
                foreach (var entity in entities)
                {
                    var values = held[i++];
                    for (var r = 0; r < references.Count; r++)
                    {
                        references[r].SetValue(entity, values[r]);
                    }
                }
            }
        }

        private static bool SharesTable(object entity)
        {
            var table = TableName(typeof(T));
            return table != null && table == TableName(System.Data.Entity.Core.Objects.ObjectContext.GetObjectType(entity.GetType()));
        }

        private static string TableName(System.Type type)
        {
            return ((System.ComponentModel.DataAnnotations.Schema.TableAttribute)System.Attribute.GetCustomAttribute(type, typeof(System.ComponentModel.DataAnnotations.Schema.TableAttribute)))?.Name;
        }

        private sealed class StreamingWriter : IStreamingDatabaseBulkWriter<T>
        {
            private readonly BatchEntityWriterBase<T> _owner;
            private readonly List<T> _pending = new List<T>();

            public StreamingWriter(BatchEntityWriterBase<T> owner)
            {
                _owner = owner;
            }

            public void AddRange(IEnumerable<T> entities)
            {
                _pending.AddRange(entities);
            }

            public void Dispose()
            {
                _owner.Insert(_pending);
                _pending.Clear();
            }
        }

        private List<PropertyInfo> ForeignKeyReferences()
        {
            var entityType = ((IObjectContextAdapter)_context).ObjectContext.MetadataWorkspace.GetItems<EntityType>(DataSpace.CSpace).Single(e => e.Name == typeof(T).Name);
            return entityType.NavigationProperties
                .Where(n => n.ToEndMember.RelationshipMultiplicity != RelationshipMultiplicity.Many && n.GetDependentProperties().Any())
                .Select(n => typeof(T).GetProperty(n.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                .ToList();
        }
    }

    public class BatchGrainWriter : BatchEntityWriterBase<Grain>
    {
        public BatchGrainWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchGrainPropertyWriter : BatchEntityWriterBase<GrainProperties>
    {
        public BatchGrainPropertyWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchGrainModalMinWriter : BatchEntityWriterBase<ModalMinRecord>
    {
        public BatchGrainModalMinWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchGrainAssociationWriter : BatchEntityWriterBase<GrainAssociation>
    {
        public BatchGrainAssociationWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchParticleMineralPropertyWriter : BatchEntityWriterBase<ParticleMineralProperty>
    {
        public BatchParticleMineralPropertyWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchParticleCompositionPropertyWriter : BatchEntityWriterBase<ParticleCompositionProperty>
    {
        public BatchParticleCompositionPropertyWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }
    public class BatchQuantifiedElementWriter : BatchEntityWriterBase<QuantifiedElement>
    {
        public BatchQuantifiedElementWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchMeasuredPointParticleLookupWriter : BatchEntityWriterBase<MeasuredPointParticleLookup>
    {
        public BatchMeasuredPointParticleLookupWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchGrainElementQuantWriter : BatchEntityWriterBase<GrainElementQuant>
    {
        public BatchGrainElementQuantWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchPixelClassificationWriter : BatchEntityWriterBase<PixelClassification>
    {
        public BatchPixelClassificationWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchParticleWriter : BatchEntityWriterBase<Particle>
    {
        public BatchParticleWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchParticleFragmentWriter : BatchEntityWriterBase<ParticleFragment>
    {
        public BatchParticleFragmentWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }

    public class BatchParticlePropertyWriter : BatchEntityWriterBase<ParticleProperties>
    {
        public BatchParticlePropertyWriter(IXRayDbContext context, IDbTransaction transaction) : base(context, transaction) { }
    }
}
