using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// Rows with an empty Guid Id are the background entry and are left out here.
    /// </summary>
    public static class IXRayDbContextExtensions
    {
        /// <summary>
        /// The element reference spectra measured at the given configuration, by atomic number.
        /// </summary>
        public static Dictionary<int, ElementReferenceSpectrum> GetElementsForConfiguration(this IMreDbContext context, ISemConfiguration configuration)
        {
            return context.ElementReferenceSpectra
                .ToList()
                .Where(ers => ((XRaySpectrum)ers).SystemConfig.IsIdenticalTo(configuration))
                .ToDictionary(s => s.AtomicNumber, s => s);
        }

        public static IQueryable<Particle> Particles(this IXRayDbContext context)
        {
            return context.ParticlesWithBackground.Where(p => p.Id != System.Guid.Empty);
        }

        /// <summary>
        /// Gets all particles using 'AsNoTracking' for performance reasons, as well includes all the properties
        /// of the particle in the returned query.
        /// </summary>
        /// <param name="context">The current <see cref="IXRayDbContext"/></param>
        /// <returns>All particles, with properties</returns>
        public static IEnumerable<Particle> ParticlesWithProperties(this IXRayDbContext context)
        {
            // Entities are not tracked, so changes to them are not saved by this context.
            return context.ParticlesWithBackground
                .AsNoTracking().Include(p => p.PropertyData).Include(p => p.CompositionProperty)
                .Where(p => p.Id != System.Guid.Empty);
        }

        public static IEnumerable<Grain> Grains(this IXRayDbContext context)
        {
            return context.GrainsWithBackground.Where(g => g.Id != System.Guid.Empty);
        }

        /// <summary>
        /// Gets all grains using 'AsNoTracking' for performance reasons, as well includes all the properties
        /// of the grain in the returned query.
        /// </summary>
        /// <param name="context">The current <see cref="IXRayDbContext"/></param>
        /// <returns>All grains, with properties</returns>
        public static IEnumerable<Grain> GrainsWithProperties(this IXRayDbContext context)
        {
            return context.GrainsWithBackground
                .AsNoTracking().Include(g => g.PropertyData)
                .Where(g => g.Id != System.Guid.Empty);
        }
    }
}
