/*
 * Converts a mix of mineral variations into solid solution concentrations and assigns each to a
 * compositional range. ComputeSolidSolutionComposition gets proportions per solid solution from
 * the database, optionally reworked by the end-member clamp. It then rescales each solution's
 * end-member amounts to fractions summing to one and flattens them to a 2D point with a flattener
 * chosen by end-member count. That point is hit-tested against the solution's ranges, and when no
 * point or match results, the solution falls back to its one range flagged as covering everything.
 * CalculateMidpoint and SpeciesDistance pick flatteners by count in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{

    public class CompositionalFlattenEngine : ICompositionalFlattenEngine
    {
        public CompositionalFlattenEngine(IMineralDatabase mineralDatabase,
            IMineralEndMemberClamp mineralEndMemberClamp = null)
        {
            MineralDatabase = mineralDatabase;
            MineralEndMemberClamp = mineralEndMemberClamp;
            MaximumExtent = 100;
        }

        public int MaximumExtent { get; set; }
        public IMineralDatabase MineralDatabase { get; }

        /// <summary>
        /// Optional; when null, proportions come straight from the database with no end-member
        /// adjustment.
        /// </summary>
        public IMineralEndMemberClamp MineralEndMemberClamp { get; }

        /// <summary>
        /// Only the values are passed on, so their order in the collection is what ties each
        /// fraction to a vertex. Returns null when the factory has no flattener for that many end
        /// members, which leaves the caller on the whole-range fallback.
        /// </summary>
        private PointF? FlattenToPlane(
            ICollection<KeyValuePair<MineralId, double>> orderedComposition
            )
        {
            var flattenEngine = CompositionalFlattenFactory.Create(orderedComposition.Count);
            if (flattenEngine == null)
            {
                return null;
            }

            return flattenEngine.FlattenComposition(orderedComposition.Select(n => n.Value).ToList());
        }

        /// <summary>
        /// Returns false with an empty result only when a point lands in a range marked invalid,
        /// discarding entries already built; otherwise true, with the result keyed by the range
        /// each nonzero solution was assigned to.
        /// </summary>
        public bool ComputeSolidSolutionComposition(IEnumerable<KeyValuePair<MineralVariationId, double>> rawVariationComposition
            ,out Dictionary<SolidSolutionCompositionalRangeId, CompositionResult> result 
            , bool clampMineralCompositionToEndMembersIfSufficientlyClose)
        {
            var varietyComposition = rawVariationComposition.ToDictionary(o => o.Key,
                o => o.Value);

            var ssProportions = ComputeSolidSolutionProportions(varietyComposition);

            //this should never happen but lets catch it just to be safe
            if (ssProportions.Values.Sum() > 1.001)
            {
                // Proportions are fractions of one; the 0.001 slack lets rounding through, so 0.6
                // + 0.4005 passes while a total of 1.002 throws.
                throw new ArgumentOutOfRangeException("rawVariationComposition", "The sum of solid soultions exceeded 100%. Something is wrong");
            }

            var finalResult = new Dictionary<SolidSolutionCompositionalRangeId, CompositionResult>();

            foreach (var kvp in ssProportions)
            {
                var ss = kvp.Key;
                var concentration = kvp.Value;

                if (concentration == 0)
                {
                    continue;
                }

                SolidSolutionCompositionalRangeId compRange = null;
                PointF correspondingPosition = new Point(-1,-1);

                if (MineralDatabase.SolidSolutionCompositionalRanges.TryGetValue(ss, out var ssComp))
                {
                    var compPoints =
                        ReorderCompositionToMatchVertexOrder(ss, concentration, ssComp, varietyComposition, clampMineralCompositionToEndMembersIfSufficientlyClose);
                    if (compPoints.Any())
                    {
                        if (Math.Abs(1 - compPoints.Sum(o => o.Value)) > 0.01)
                        {
                            throw new Exception("Crapped out because we have two solid solutions that share 2 or more end members. Or a solid solution compositional range is not in sync because new minerals have been added in solid solution in the MRE but not in the compositinlal ranges (eg Montorillonite Ca)");
                        }
                    }

                    // Reduced series are never flattened, so they keep the (-1,-1) position and
                    // take the whole-range fallback.
                    if (!ssComp.ReducedSolidSolutionSeries)
                    {
                        var position = FlattenToPlane(compPoints);
                        if (position.HasValue)
                        {
                            correspondingPosition = position.Value;

                            // The first range, in definition order, whose shape contains the point
                            // wins; ranges the factory cannot build a test for never match.
                            foreach (var r in ssComp.CompositionalRanges)
                            {
                                var hitTest = CompositionalRangeFactory.Create(r);
                                if (hitTest?.Contains(position.Value.X, position.Value.Y) ?? false)
                                {
                                    if (!r.IsValid)
                                    {
                                        result = new Dictionary<SolidSolutionCompositionalRangeId, CompositionResult>();
                                        return false;
                                    }
                                    compRange = new SolidSolutionCompositionalRangeId(ss, r);
                                    break;
                                }
                            }
                        }
                    }
                }

                // Single throws unless the solution has exactly one range with EntireRangeFlag
                // set.
                compRange = compRange ?? MineralDatabase.SolidSolutionCompositionalRangeIds[ss].Single(r => r.CompositionalRange.EntireRangeFlag);
                finalResult[compRange] = new CompositionResult(concentration, correspondingPosition);
            }

            result = finalResult;
            return true;
        }



        /// <summary>
        /// Computes proportions, lets the clamp adjust the composition, and repeats until the clamp
        /// reports no change. With no clamp the loop recomputes once and stops, so the database is
        /// queried twice.
        /// </summary>
        public Dictionary<SolidSolutionName, double> ComputeSolidSolutionProportions(
            Dictionary<MineralVariationId, double> mineralVariationComposition)
        {
            var ssProportions = MineralDatabase.GetSolidSolutionProportions(mineralVariationComposition);
            
            MineralEndMemberClamp?.ConvertCornerCompositionToPreferredSolidSolution(mineralVariationComposition, ssProportions);

            // The cap of 100 bounds a clamp that keeps reporting changes; in that case the
            // returned proportions predate the clamp's last change.
            for (var i = 0; i < 100; ++i)
            {
                ssProportions = MineralDatabase.GetSolidSolutionProportions(mineralVariationComposition);
                var changed = MineralEndMemberClamp?.ConvertCornerCompositionToPreferredSolidSolution(mineralVariationComposition, ssProportions) ?? false;
                if (!changed)
                {
                    break;
                }
            }
            return ssProportions;
        }

        /// <summary>
        /// Sums each vertex mineral's variations, scales by the solution's proportion and divides
        /// by the total, so the scale cancels. Example: vertex amounts 0.2 and 0.6 with proportion
        /// 0.8 give 0.16 and 0.48, total 0.64, hence 0.25 and 0.75, inserted in vertex order.
        /// </summary>
        private ICollection<KeyValuePair<MineralId, double>> ReorderCompositionToMatchVertexOrder(
            SolidSolutionName ss,
            double solidSolutionProportion,
            SolidSolutionCompositionalRangeDefinition sscr, 
            IEnumerable<KeyValuePair<MineralVariationId, double>> rawMineralComposition,
            bool clampMineralCompositionToEndMembersIfSufficientlyClose
        )
        {
            var compositionByMineralVarieties = MineralDatabase.GroupVariationsByMineralId(rawMineralComposition);

            var scaledProportions = sscr.Vertices(MineralDatabase)
                .ToDictionary(mineralId => mineralId, mineralId => compositionByMineralVarieties[mineralId] * solidSolutionProportion);

            var norm = scaledProportions.Sum(n => n.Value);
            foreach (MineralId key in scaledProportions.Keys.ToArray())
            {
                scaledProportions[key] /= norm;
            }

            return scaledProportions;
        }

        /// <summary>
        /// Ranges without points use the flattener's own midpoint for the vertex count, or for the
        /// solution's mineral count when there are no vertices; one member maps to the origin.
        /// Otherwise the polygon centroid is used, truncated to whole numbers by GetCentroid, so
        /// (33.7, 20.2) becomes (33, 20).
        /// </summary>
        public PointF CalculateMidpoint(SolidSolutionCompositionalRangeId compositionalRangeId)
        {
            CompositionalRange range = compositionalRangeId.CompositionalRange;
            var sscr = MineralDatabase.SolidSolutionCompositionalRanges[compositionalRangeId.SolidSolutionName];

            if (range.Points.Any() == false)
            {
                var combinationsCount = sscr.MineralVertices.Count > 0
                    ? sscr.MineralVertices.Count
                    : MineralDatabase.MineralsBySolidSolutionName[range.EncompassingSolidSolution].Count;

                if (combinationsCount == 1)
                {
                    return new PointF(0, 0);
                }
                var dummyFlattener = CompositionalFlattenFactory.Create(combinationsCount);
                return dummyFlattener.CalculateMidpoint();
            }
            return GetCentroid(range.Points);
        }

    

        /// <summary>
        /// Shoelace centroid: each edge term is twice the signed area of the triangle it forms with
        /// the origin, and the centroid is the weighted sum over 3 times the total. For the square
        /// (0,0),(10,0),(10,10),(0,10) the total is -200 and the X sum -3000, giving 5; the signs
        /// cancel for either winding. Near-zero area, as with collinear points, yields (0,0).
        /// </summary>
        private Point GetCentroid(List<PointF> polygon)
        {
            var accumulatedArea = 0.0f;
            var centerX = 0.0f;
            var centerY = 0.0f;

            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var temp = polygon[i].X * polygon[j].Y - polygon[j].X * polygon[i].Y;
                accumulatedArea += temp;
                centerX += (polygon[i].X + polygon[j].X) * temp;
                centerY += (polygon[i].Y + polygon[j].Y) * temp;
            }

            if (Math.Abs(accumulatedArea) < 1E-7f)
                return Point.Empty;  // Avoid division by zero

            accumulatedArea *= 3f;
            return new Point((int)(centerX / accumulatedArea), (int)(centerY / accumulatedArea));
        }
        
        /// <summary>
        /// The Unclassified range gives one Unclassified entry; reduced series and ranges without
        /// mineral vertices give every mineral of the solution at distance 0. Otherwise the species
        /// needs a computed position, and the distance work goes to a flattener for the vertex
        /// count.
        /// </summary>
        public List<Tuple<MineralId, double>> SpeciesDistance(
            ICompositionalRange compositionalRange, 
            SolidSolutionCompositionalRangeDefinition definition,
            PointF speciesPosition)
        {
            if (compositionalRange == SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange)
            {
                return new List<Tuple<MineralId, double>> { new Tuple<MineralId, double>(MineralId.Unclassified, 0.0) };
            }

            var combinations = MineralDatabase.MineralsBySolidSolutionName[compositionalRange.EncompassingSolidSolution];
            if (definition.ReducedSolidSolutionSeries)
            {
                return combinations.Select(m => new Tuple<MineralId, double>(m.Id, 0.0)).ToList();
            }

            var isAllMineral = definition.MineralVertices.Count == 0 && compositionalRange.EntireRangeFlag;
            var numberCombinationsMatchMineralVertices = combinations.Count == definition.MineralVertices.Count;
            // Passing requires either a whole-solution range with no vertices or one vertex per
            // mineral in the solution.
            if (isAllMineral == false && numberCombinationsMatchMineralVertices == false)
            {
                throw new Exception("This point should have been a full mineral or the number of vertices matched. But neither occurred");
            }

            if (definition.MineralVertices.Count == 0)
            {
                return combinations.Select(m => new Tuple<MineralId, double>(m.Id, 0.0)).ToList();
            }

            if (speciesPosition == CompositionalFlattenFactory.UninitialisedPosition)
            {
                throw new Exception("Species position is outside the range (-1,-1) and should not be as the mineral detected is not an 'All' solid solution");
            }

            var dummyFlattener = CompositionalFlattenFactory.Create(definition.MineralVertices.Count);
            return dummyFlattener.SpeciesDistance(MineralDatabase, compositionalRange, definition, speciesPosition);

        }
    }
}
