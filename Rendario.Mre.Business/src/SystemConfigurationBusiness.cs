/*
 * Lists the distinct SEM configurations found on the element reference spectra. Built with a
 * database context, it reads that context on each call; built with the reference database factory,
 * each call opens a read-only connection and disposes of it before returning.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The SEM configurations the database supports: those it holds element reference spectra for.
    /// </summary>
    public class SystemConfigurationBusiness : ISemConfigurationService
    {
        private readonly IMreDbContext _context;
        private readonly IMineralReferenceDbContextFactory _referenceDbFactory;

        public SystemConfigurationBusiness(IMreDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// As the host registers it: each call reads the mineral reference database.
        /// </summary>
        public SystemConfigurationBusiness(IMineralReferenceDbContextFactory referenceDbFactory)
        {
            _referenceDbFactory = referenceDbFactory;
        }

        public IEnumerable<ISemConfiguration> SupportedConfigurations()
        {
            if (_context != null)
            {
                return SupportedConfigurations(_context);
            }

            // The list is fully built inside the using block, so the returned result no longer
            // needs the disposed context.
            using (var context = _referenceDbFactory.Connect(DbConnectMode.ReadOnly))
            {
                return SupportedConfigurations(context);
            }
        }

        private static List<ISemConfiguration> SupportedConfigurations(IMreDbContext context)
        {
            // The system configurations are loaded into memory before Distinct, so
            // SemConfigurationComparer decides equality in code; of equal configurations the first
            // one read is kept.
            return context.ElementReferenceSpectra
                .Select(s => s.SystemConfig)
                .ToList()
                .Cast<ISemConfiguration>()
                .Distinct(new SemConfigurationComparer())
                .ToList();
        }
    }
}
