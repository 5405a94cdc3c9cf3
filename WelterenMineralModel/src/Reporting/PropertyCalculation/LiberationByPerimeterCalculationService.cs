using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace PropertyCalculation
{
    /// <summary>
    /// Liberation by perimeter (free surface): the share of each compositional range's boundary
    /// that touches the background. Borders between grains of the same range are inside the
    /// mineral and count for neither part.
    /// </summary>
    public class LiberationByPerimeterCalculationService : ILiberationPerimeterCalculationService
    {
        public Dictionary<SolidSolutionCompositionalRangeId, double> Calculate(IMineralDatabase mineralDatabase, List<LiberationData> grainLiberationDataForParticle)
        {
            var background = new HashSet<SolidSolutionCompositionalRangeId>(
                mineralDatabase.BackgroundMineralDefinition.CompositionalRanges.Select(r => r.GetTypeSafeId));
            return grainLiberationDataForParticle
                .GroupBy(g => g.CompositionalRangeId)
                .ToDictionary(range => range.Key, range =>
                {
                    var boundary = range.SelectMany(g => g.Associations).Where(a => a.CompositionalRangeId != range.Key).ToList();
                    var total = boundary.Sum(a => a.PerimeterLength);
                    var free = boundary.Where(a => background.Contains(a.CompositionalRangeId)).Sum(a => a.PerimeterLength);
                    return total > 0 ? free / total : 0.0;
                });
        }
    }
}
