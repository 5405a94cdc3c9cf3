/*
 * Merges a list of layers; CanMergeLayers returns whether the merge is possible and gives its
 * reason through an out string.
 */
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerMergingService
    {
        void MergeLayers(IList<ILayer> layersToMerge);
        bool CanMergeLayers(IList<ILayer> layersToMerge, out string reason);
    }
}
