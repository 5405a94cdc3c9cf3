/*
 * Exposes one classified sample point of a grain: whether it was classified, its dominant
 * compositional range, its pixel-encoded composition, its global position, and the region and mask
 * it stands for.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface  IClassifiedGrainPoint 
    {
        bool IsClassified { get; }
        bool IsLongAcquisition { get; set; }
        SolidSolutionCompositionalRangeId DominantCompositionalRange { get; }
        List<PixelEncodedComposition> Composition { get;  }
        Point GlobalPosition { get; }
        Rectangle GlobalRepresentedRegion { get; }
        byte[,,] RepresentedRegionMask { get; }
    }
}
