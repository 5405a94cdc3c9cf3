/*
 * Builds a map from atomic number to classification spectrum, covering only the element reference
 * spectra whose system configuration matches the given configuration.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class ElementSpectraService : IElementSpectraService
    {
        public IDictionary<int, ISpectrumForClassification<long>> ReferencesForSystemConfig(IMreDbContext dbContext, ISemConfiguration config)
        {
            // ToList loads every reference spectrum before the cast and the IsIdenticalTo filter
            // run in memory. ToDictionary throws if two matching spectra share an atomic number.
            return dbContext.ElementReferenceSpectra
                .ToList()
                .Where(ers => ((XRaySpectrum)ers).SystemConfig.IsIdenticalTo(config))
                .ToDictionary(s => s.AtomicNumber, s => ((XRaySpectrum)s).SpectrumForClassification);
        }
    }
}
