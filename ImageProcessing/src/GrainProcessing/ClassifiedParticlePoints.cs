/*
 * Groups one particle's dominant points by their DominantCompositionalRange once, in the
 * constructor, and then serves three views of that grouping: the range ids, every point, and the
 * points of a single range. Nothing can be added or removed after construction, so all three views
 * always describe the same set of points.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace ImageProcessing.GrainProcessing
{
    /// <summary>
    /// The dominant points of one particle, with their neighbour associations worked out, grouped
    /// by their dominant compositional range.
    /// </summary>
    public class ClassifiedParticlePoints
    {
        private readonly Dictionary<SolidSolutionCompositionalRangeId, List<IDominantPoint>> _pointsByCompositionalRange;

        /// <summary>
        /// Passing an empty array leaves both the dictionary and the id list empty.
        /// </summary>
        public ClassifiedParticlePoints()
            : this(new IDominantPoint[0])
        {
        }

        public ClassifiedParticlePoints(IEnumerable<IDominantPoint> dominantPoints)
        {
            // GroupBy keeps the input order of the points within each range, and ToList gives each
            // range its own list.
            _pointsByCompositionalRange = dominantPoints.GroupBy(p => p.DominantCompositionalRange)
                                                        .ToDictionary(g => g.Key, g => g.ToList());
            // This list is built once from the dictionary keys, so it holds each range that has at
            // least one point, with no duplicates.
            AllDominantCompositionalRangeIds = _pointsByCompositionalRange.Keys.ToList();
        }

        public IReadOnlyList<SolidSolutionCompositionalRangeId> AllDominantCompositionalRangeIds { get; }

        /// <summary>
        /// This is re-enumerated on each access, and the points come out grouped by range.
        /// </summary>
        public IEnumerable<IDominantPoint> AllDominantPoints => _pointsByCompositionalRange.Values.SelectMany(p => p);

        public IReadOnlyList<IDominantPoint> GetByCompositionalRangeId(SolidSolutionCompositionalRangeId compositionalRangeId)
        {
            // The indexer throws KeyNotFoundException for a range with no points, so check
            // AllDominantCompositionalRangeIds first.
            return _pointsByCompositionalRange[compositionalRangeId];
        }
    }
}
