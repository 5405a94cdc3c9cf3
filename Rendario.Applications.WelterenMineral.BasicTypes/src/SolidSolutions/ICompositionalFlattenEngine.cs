/*
 * Turns a normalized composition, keyed by mineral variation, into composition results for each
 * compositional range. It also looks up midpoints and species distances by range, without the
 * caller supplying a mineral database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MoreLinq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public interface ICompositionalFlattenEngine
    {
        /// <summary>
        /// The bool return reports success, and C# requires the out dictionary to be assigned on
        /// every normal return. The last flag asks for compositions that are close enough to end
        /// members to be clamped to them.
        /// </summary>
        bool ComputeSolidSolutionComposition(IEnumerable<KeyValuePair<MineralVariationId, double>> normalizedComposition, out Dictionary<SolidSolutionCompositionalRangeId, CompositionResult> result, bool clampMineralCompositionToEndMembersIfSufficientlyClose);

        /// <summary>
        /// Takes a range id, unlike ICompositionFlattener.CalculateMidpoint, which takes no
        /// arguments.
        /// </summary>
        PointF CalculateMidpoint(SolidSolutionCompositionalRangeId compositionalRangeId);

        List<Tuple<MineralId, double>> SpeciesDistance(ICompositionalRange compositionalRange, SolidSolutionCompositionalRangeDefinition definition, PointF speciesPosition);
    }
}
