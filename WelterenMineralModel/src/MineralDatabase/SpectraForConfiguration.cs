/*
 * Builds, once in the constructor, a read-only map from each mineral to its reference spectrum
 * whose system configuration is identical to the given SEM configuration. Minerals with no
 * matching spectrum are absent from the map, and ToString reports the configuration and the number
 * of entries.
 */
namespace WelterenMineralModel.MineralDatabase
{
    using System.Collections.Generic;
    using System.Data.Entity;

    using Rendario.Applications.WelterenMineral.BasicTypes;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models;
    using System.Linq;
    using Rendario.Applications.WelterenMineral.Utils;
    using Rendario.Applications.WelterenMineral.Utils.Geometry;
    using System;
    using Rendario.Applications.WelterenMineral.Database;

    /// <summary>
    /// This class pre-loads mineral spectra previous to a classification.
    /// </summary>
    public sealed class SpectraForConfiguration : ISpectraForConfiguration
    {
        public IReadOnlyDictionary<Mineral, MineralReferenceSpectrum> MineralWithSpectra { get; }

        public ISemConfiguration Configuration { get; }

        public SpectraForConfiguration(IMreDbContext context, ISemConfiguration configuration)
        {
            this.Configuration = configuration;
            MineralWithSpectra = LoadMineralAndSpectraForConfiguration(context, configuration);
        }

        public override string ToString()
        {
            // For example, a configuration with 12 matching minerals prints as the configuration
            // text followed by ": 12 spectra".
            return string.Format("{0} : {1} spectra", Configuration, MineralWithSpectra.Count);
        }

        /// <summary>
        /// Loads every category and mineral into the context first. For an XRayDbContext it queries
        /// without tracking, eagerly including components, spectra and category levels with their
        /// groupings, and keeps only minerals that have spectra. Other contexts are enumerated as
        /// they are.
        /// </summary>
        private static Dictionary<Mineral, MineralReferenceSpectrum> LoadMineralAndSpectraForConfiguration(IMreDbContext context, ISemConfiguration configuration)
        {
            var result = new Dictionary<Mineral, MineralReferenceSpectrum>();
            IQueryable<Mineral> mineralList = context.MineralsList;

            // I profiled these two alternatives. This variant is faster.
            context.CategoriesList.Load();
            context.MineralsList.Load();

            if (context is XRayDbContext)
            {
                mineralList = mineralList.AsNoTracking().Include(m => m.ListComponents).Include(m => m.ListSpectrum).Include(m => m.ListCategories)
                    .Include(m => m.ListCategories.Select(n => n.Level)).Include(m => m.ListCategories.Select(n => n.Level.MineralGrouping))
                    .Where(o => o.ListSpectrum.Any());
            }

            foreach (var m in mineralList.ToList())
            {
                var mineralName = m.Name; // force it to load and cache before we lose the database context
                if (m.ListSpectrum.Any())
                {
                    foreach (var spectrum in m.ListSpectrum)
                    {
                        // Each spectrum is cast to XRaySpectrum, so any other spectrum type throws
                        // InvalidCastException.
                        if (((XRaySpectrum)spectrum).SystemConfig.IsIdenticalTo(configuration))
                        {
                            // The mineral is the key, so a second matching spectrum for the same
                            // mineral makes Add throw ArgumentException.
                            result.Add(m, spectrum);
                        }
                    }
                }
            }

            return result;
        }
    }
}
