/*
 * Reduces a raw composition vector to a 2D point, gives a midpoint, and pairs each mineral id with
 * a distance measured from a position within a compositional range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener
{
    public interface ICompositionFlattener
    {
        int MaximumExtent { get; }

        /// <summary>
        /// The list length is not fixed by the signature, but the result is always a single PointF.
        /// </summary>
        PointF FlattenComposition(IList<double> rawPoints);

        /// <summary>
        /// Needs the mineral database passed in, whereas
        /// ICompositionalFlattenEngine.SpeciesDistance has no database parameter.
        /// </summary>
        List<Tuple<MineralId, double>> SpeciesDistance(IMineralDatabase mineralDatabase, ICompositionalRange compositionalRange, SolidSolutionCompositionalRangeDefinition definition, PointF speciesPosition);

        PointF CalculateMidpoint();
    }
}
