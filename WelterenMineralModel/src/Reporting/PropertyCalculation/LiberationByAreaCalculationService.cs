using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace PropertyCalculation
{
    /// <summary>
    /// Liberation by area: each compositional range's share of the particle's grain area.
    /// </summary>
    public class LiberationByAreaCalculationService : ILiberationAreaCalculationService
    {
        public Dictionary<SolidSolutionCompositionalRangeId, double> Calculate(IMineralDatabase mineralDatabase, List<LiberationData> grainLiberationDataForParticle)
        {
            // Shares are divided by the area of all grains, so together they cover the whole
            // particle. A zero total gives 0 for every range rather than dividing by zero.
            var particleArea = grainLiberationDataForParticle.Sum(g => g.PixelArea);
            return grainLiberationDataForParticle
                .GroupBy(g => g.CompositionalRangeId)
                .ToDictionary(range => range.Key, range => particleArea > 0 ? range.Sum(g => g.PixelArea) / particleArea : 0.0);
        }
    }
}
