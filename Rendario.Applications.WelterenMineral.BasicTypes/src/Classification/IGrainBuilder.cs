/*
 * Declares how grains are built from particles and merged, and a factory that creates builders
 * bound to a tileset. The factory has two paths: one from a mineral database, and one from stitch
 * information, a backscatter threshold and a pixel resolution.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Report.Query.Common;


namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface IGrainBuilder
    {
        /// <summary>
        /// Returns the merged grains keyed by Guid. Through grainMapping it also returns which
        /// grain each dominant point was mapped to, and the cancellation token is passed through to
        /// the merge.
        /// </summary>
        Dictionary<Guid, NewGrain> MergeGrains(IPropertyCalculator propertyCalculator, 
            Particle particle, IDominantPoint backgroundRegion, 
            Grain backgroundGrain, ImageProcessing.GrainProcessing.ClassifiedParticlePoints classifiedParticlePoints, 
            System.Threading.CancellationToken cancellationToken, out Dictionary<IDominantPoint, Grain> grainMapping);

        /// <summary>
        /// Returns one volume weight per compositional range over all the given particles, with the
        /// background threshold and porosity density supplied separately.
        /// </summary>
        Dictionary<SolidSolutionCompositionalRangeId, Models.Classification.VolumeWeight> CreateGrainsFromParticles(
            IPropertyCalculator propertyCalculator, IGrainSource grainSource,
            IMineralDatabase mineralDatabase, IProgressDisplay progressDisplay, Guid tileSetId,
            Particle[] particles, double backgroundThreshold, Densitygcm3 porosityDensity);
    }
    
    public interface IGrainBuilderFactory
    {
        IGrainBuilder Create(Guid tilesetId, IMineralDatabase mineralDatabase);

        IGrainBuilder Create(Guid tilesetId, IStitchInformation stitchInformation, double backgroundBseThreshold, MicronsPerPixel pixelResolution);
    }
}
