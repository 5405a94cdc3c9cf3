/*
 * Builds a MineralSpectrumChemistry for one phase. It asks the solid-solution service for the
 * reference assay of the phase's compositional range and turns the element weight percentages into
 * fractions keyed by atomic number. The given sum spectrum is passed through unchanged, and the
 * phase's friendly string becomes the name.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener;
using Welteren.SpectrumProcessing.Types;
using WelterenMineralModel.Measurements;

namespace Welteren.SpectrumProcessing.PeakAlignment
{
    /// <summary>
    /// Pairs a phase's sum spectrum with the phase's reference chemistry (the assay of its
    /// compositional range).
    /// </summary>
    public sealed class MineralSpectrumChemistryFactory
    {
        private readonly IMineralDatabase _mineralDatabase;
        private readonly ISolidSolutionCalculationService _solidSolutionCalculationService;
        private readonly ICompositionalFlattenEngine _compositionalFlattenEngine;

        public MineralSpectrumChemistryFactory(IMineralDatabase mineralDatabase,
            ISolidSolutionCalculationService solidSolutionCalculationService,
            ICompositionalFlattenEngine compositionalFlattenEngine)
        {
            _mineralDatabase = mineralDatabase;
            _solidSolutionCalculationService = solidSolutionCalculationService;
            _compositionalFlattenEngine = compositionalFlattenEngine;
        }

        public MineralSpectrumChemistry Create(SolidSolutionCompositionalRangeId phaseId, ISpectrum sumSpectrum)
        {
            var assay = _solidSolutionCalculationService.CalculateReferenceAssay(_mineralDatabase, phaseId,
                CompositionalFlattenFactory.UninitialisedPosition);
            // A null assay gives an empty chemistry rather than an error. Elements at zero or
            // negative weight percent are dropped, and the rest are divided by 100, so 46.7
            // percent becomes 0.467.
            var chemistry = assay == null
                ? new Dictionary<int, double>()
                : assay.Where(e => e.Value.ElementWeightPercentage > 0)
                    .ToDictionary(e => e.Key, e => e.Value.ElementWeightPercentage / 100.0);
            return new MineralSpectrumChemistry(phaseId.AsFriendlyString(), sumSpectrum, chemistry);
        }
    }
}
