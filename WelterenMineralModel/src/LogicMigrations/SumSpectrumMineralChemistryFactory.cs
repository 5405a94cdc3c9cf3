/*
 * Builds a MineralSpectrumChemistry for a solid-solution compositional range from the range's
 * assay rows and name in the database. The label is "SolidSolution - RangeName" when the range row
 * exists, otherwise empty. Each assay percentage, stored on a 0–100 scale, becomes a fraction
 * keyed by atomic number.
 */
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.Tasks;
using Welteren.SpectrumProcessing.Types;

namespace WelterenMineralModel.LogicMigrations
{
    public class SumSpectrumMineralChemistryFactory : IMineralSpectrumChemistryFactory
    {
        private readonly IXRayDbContext _dbContext;

        public SumSpectrumMineralChemistryFactory(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public MineralSpectrumChemistry Create(SolidSolutionCompositionalRangeId id, ISpectrum mineralSpectrum)
        {
            // Only assays with a percentage above zero are kept, so zero-valued elements are
            // absent from the chemistry rather than stored as 0.
            var assays = _dbContext.CompositionalRangeAssays.Where(cr => cr.CompositionalRangeId == id.CompositionalRange.Id).Where(cr => cr.Percentage > 0).ToList();
            if (assays == null)
            {
                return null;
            }

            string name = string.Empty;
            var compositionalRange = _dbContext.CompositionalRanges.Where(cr => cr.Id == id.CompositionalRange.Id).FirstOrDefault();
            if (compositionalRange != null)
            {
                SolidSolutionName solidSolutionName = compositionalRange.EncompassingSolidSolution;
                // E.g. solid solution "Olivine" and range "Fo90" give the label "Olivine - Fo90".
                name = string.Format("{0} - {1}", solidSolutionName, compositionalRange.Name);
            }
            var chemistry = new System.Collections.Generic.Dictionary<Welteren.Report.Types.StronglyTypedInteger.AtomicNumber, Rendario.Applications.WelterenMineral.Report.Types.Percentage>();
            
            foreach (var firstAssay in assays)
            {
                var assayAtomicNumber = Rendario.Applications.WelterenMineral.Report.Types.StronglyTypedInteger<Welteren.Report.Types.StronglyTypedInteger.AtomicNumber>.Create(firstAssay.AtomicNumber);
                // Converts the stored percent to a fraction: 25 becomes 0.25.
                var assayPercentage = Rendario.Applications.WelterenMineral.Report.Types.Percentage.Create(firstAssay.Percentage / 100.0);
                // The indexer overwrites, so if two assays share an atomic number the later one in
                // the list wins.
                chemistry[assayAtomicNumber] = assayPercentage;
            }

            return new MineralSpectrumChemistry(name, mineralSpectrum, chemistry);
        }
    }
}
