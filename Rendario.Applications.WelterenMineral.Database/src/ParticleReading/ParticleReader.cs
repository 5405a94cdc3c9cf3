using System;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.Database.ParticleReading
{
    /// <summary>
    /// Reads the particles stored in a measurement database.
    /// </summary>
    public class ParticleReader
    {
        private readonly IXRayDbContextFactory _contextFactory;

        public ParticleReader(IXRayDbContextFactory contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Every stored particle but the background one, with its fragments and properties, no longer tracked by
        /// a context (the context is closed when this returns).
        /// </summary>
        public Particle[] ReadAllParticlesAndDetachFromContext()
        {
            using (var context = _contextFactory.Connect(DbConnectMode.ReadOnly))
            {
                return context.ParticlesWithBackground
                    .AsNoTracking()
                    .Include(p => p.ParticleFragments)
                    .Include(p => p.PropertyData)
                    .Where(p => p.Id != Guid.Empty)
                    .ToArray();
            }
        }
    }
}
