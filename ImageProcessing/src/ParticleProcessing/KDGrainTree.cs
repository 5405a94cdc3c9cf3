using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;

namespace ImageProcessing.ParticleProcessing
{
    /// <summary>
    /// A grain region with its bounds, as looked up in a <see cref="KDGrainTree"/>.
    /// </summary>
    public interface IKDGrain
    {
        DominantPoint DominantPoint { get; }

        Rectangle Region { get; }
    }

    public class KDGrain : IKDGrain
    {
        public KDGrain(DominantPoint dominantPoint)
        {
            DominantPoint = dominantPoint;
        }

        public DominantPoint DominantPoint { get; }

        public Rectangle Region => DominantPoint.RegionBounds;
    }

    /// <summary>
    /// Looks up the grains that can share a border with a grain: those whose bounds meet its bounds grown by one
    /// pixel. Grains are kept sorted by left edge so the search stops at the first grain starting beyond it.
    /// </summary>
    public class KDGrainTree
    {
        private readonly List<IKDGrain> _grainsByLeft;

        public KDGrainTree(IEnumerable<IKDGrain> grains)
        {
            _grainsByLeft = grains.OrderBy(g => g.Region.Left).ToList();
        }

        public IList<IKDGrain> FindAssociatedGrains(IKDGrain baseGrain)
        {
            var searchArea = baseGrain.Region;
            searchArea.Inflate(1, 1);

            var associated = new List<IKDGrain>();
            foreach (var grain in _grainsByLeft)
            {
                if (grain.Region.Left >= searchArea.Right)
                {
                    break;
                }

                if (!ReferenceEquals(grain, baseGrain) && grain.Region.IntersectsWith(searchArea))
                {
                    associated.Add(grain);
                }
            }

            return associated;
        }
    }
}
