using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The element reference spectra of the database.
    /// </summary>
    public class ElementSpectrumBusiness
    {
        private readonly IMreDbContext _context;

        public ElementSpectrumBusiness(IMreDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The spectra taken on the given configuration, by atomic number.
        /// </summary>
        public List<ElementReferenceSpectrum> GetElementSpectra(ISemConfiguration configuration)
        {
            return _context.ElementReferenceSpectra.ToList()
                .Where(s => s.SystemConfig.IsIdenticalTo(configuration))
                .OrderBy(s => s.AtomicNumber)
                .ToList();
        }
    }
}
