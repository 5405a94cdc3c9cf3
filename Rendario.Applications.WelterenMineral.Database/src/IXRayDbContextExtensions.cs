using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Welteren.Report.Types;
using WelterenMineralModel.Reporting;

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

        /// <summary>
        /// The porosity of a tile set classified with the recipe: enabled when the recipe holds a rule set on the
        /// porosity mineral; the threshold is the tile set's porosity threshold (when none is stored, the floor of its
        /// background BSE threshold, as the analysis stores it), the sample type its own (Mineral when none is stored).
        /// </summary>
        public static PorositySettings GetEffectivePorosityThreshold(this IXRayDbContext context, RecipeId recipeId, TileSet tileSet)
        {
            var recipe = recipeId == null ? null : context.RecipesList.AsEnumerable().FirstOrDefault(r => r.Id == recipeId);
            var enabled = recipe != null && recipe.RuleSets.Any(o => o.MineralId == BusinessConstants.PorosityMineralId);
            var threshold = tileSet.PorosityThreshold ?? (int)System.Math.Floor(tileSet.BackgroundBseThreshold ?? 0);
            var sampleType = string.IsNullOrEmpty(tileSet.SampleType) ? SampleType.Mineral : (SampleType)System.Enum.Parse(typeof(SampleType), tileSet.SampleType);
            return new PorositySettings(enabled, threshold, sampleType);
        }

        /// <summary>
        /// Replaces the stored porosity of all particle fragments with the given one, in one transaction.
        /// </summary>
        public static void SavePorosityAndDeleteExisting(this IXRayDbContext context, IEnumerable<ParticleFragmentPorosity> porosity)
        {
            using (var transaction = context.OpenConnectionAndBeginTransaction())
            {
                using (var command = transaction.Connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = RawSql.DeleteParticleFragmentPorosity;
                    command.ExecuteNonQuery();
                }

                new BatchParticleFragmentPorosityWriter(context, transaction).WriteToDb(porosity);
                transaction.Commit();
            }
        }
    }
}
