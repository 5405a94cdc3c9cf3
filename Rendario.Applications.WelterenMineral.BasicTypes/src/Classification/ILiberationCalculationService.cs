/*
 * Declares a calculation that maps a particle's grain liberation data, read against the mineral
 * database, to one value per compositional range.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface ILiberationCalculationService
    {
        Dictionary<SolidSolutionCompositionalRangeId, double> Calculate(IMineralDatabase mineralDatabase,
            List<LiberationData> grainLiberationDataForParticle);
    }
}
