/*
 * Declares the contracts of particle segmentation. A splitter turns one tile image into fragments
 * and can afterwards save its testing results, and a factory hands out a splitter for a given
 * algorithm. A tile-data service offers several fragment-finding variants plus whole-data-set
 * particle finding. Grain fusing fits classified grains into fragment masks and works out which
 * grains border each other, and perimeter merging joins fragment outlines. Only signatures are
 * declared here, so behaviour comes from each implementer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using Emgu.CV;
using Emgu.CV.Structure;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using ImageProcessing.GrainProcessing;

namespace ImageProcessing.ParticleProcessing
{
    /// <summary>
    /// Splits the particles of one tile image into fragments.
    /// </summary>
    public interface IParticlesSplitter : IDisposable
    {
        /// <summary>
        /// Background thresholds are given as an upper and lower pair. In ParticlesSplitterNew,
        /// produceTestingResults is passed on to the split, and SaveTestingResults reports on the
        /// latest call of this method, so call it afterwards.
        /// </summary>
        IParticlesSeparationResult FindParticleFragments(ITile tile, Image<Gray, byte> tileBseImage, int minimumParticleSizePixelHint,
                                                         short upperBackgroundThreshold, short lowerBackgroundThreshold,
                                                         CancellationToken cancellationToken, bool produceTestingResults = false);

        /// <summary>
        /// In ParticlesSplitterNew this returns an empty result when no split has run yet.
        /// </summary>
        IParticleSplittingTestResults SaveTestingResults(string destinationDirectory);
    }

    public interface IParticleSplitterFactory
    {
        /// <summary>
        /// SampleSegmentor's ChosenSplitterFactory ignores this argument and always creates the
        /// algorithm it was built with.
        /// </summary>
        IParticlesSplitter Create(ParticleSplitterAlgorithm particleSplitterAlgorithm);
    }

    /// <summary>
    /// Finds the particle fragments of tiles and the particles of a whole data set.
    /// </summary>
    public interface IParticulateTileData
    {
        /// <summary>
        /// This variant and the Advanced one take a single background threshold; only the Advanced
        /// one also takes a cancellation token.
        /// </summary>
        IParticlesSeparationResult FindParticleFragments(ITile tile, short backgroundThreshold, int minimumParticleSizePixelHint,
                                                         bool produceTestingResults = false);

        IParticlesSeparationResult FindParticleFragmentsAdvanced(ITile tile, short backgroundThreshold, int minimumParticleSizePixelHint,
                                                                 CancellationToken cancellationToken, bool produceTestingResults = false);

        /// <summary>
        /// This variant takes an upper and lower background threshold, matching the parameters of
        /// IParticlesSplitter.FindParticleFragments.
        /// </summary>
        IParticlesSeparationResult FindParticleFragmentsMLA(ITile tile, short upperBackgroundThreshold, short lowerBackgroundThreshold,
                                                            int minimumParticleSizePixelHint, CancellationToken cancellationToken,
                                                            bool produceTestingResults = false);

        /// <summary>
        /// SampleSegmentor calls this with the settings' background threshold and a minimum size in
        /// whole pixels of at least one.
        /// </summary>
        IParticleCollection FindParticles(IDataSet dataset, short backgroundThreshold, int minimumParticleSizePixelHint);
    }

    /// <summary>
    /// Fits classified grains into fragment masks and finds which grains border each other.
    /// </summary>
    public interface IGrainFusing
    {
        void DisableParallelProcessing();

        IList<DominantPoint> CalculateGrainRegionMetadata(IPropertyCalculator propertyCalculator, DominantPoint backgroundDominantPoint,
                                                          ISet<Point> particlePerimeter, IList<DominantPoint> candidateRegions,
                                                          Semaphore semaphore);

        DominantPoint CreateAssociationMetadata(ISet<Point> particlePerimeter, IPropertyCalculator propertyCalculator,
                                                DominantPoint testRegion, DominantPoint backgroundDominantPoint,
                                                Rectangle encompassingRectangle, IList<DominantPoint> candidateRegions);

        /// <summary>
        /// This overload takes a mutable candidate list and a flag about keeping a fixed order, and
        /// returns concrete DominantPoint objects.
        /// </summary>
        IList<DominantPoint> FitGrainsToMask(IMineralDatabase mineralDatabase, ParticleFragment fragment,
                                             IList<IClassifiedGrainPoint> candidatePoints, IPropertyCalculator propertyCalculator,
                                             bool retainFixedOrder);

        /// <summary>
        /// Unlike the other overload, this one takes a read-only candidate list, the background BSE
        /// threshold, the porosity range and its density, and a flag to force-assign all points,
        /// and it returns IDominantPoint.
        /// </summary>
        ICollection<IDominantPoint> FitGrainsToMask(IMineralDatabase mineralDatabase, ParticleFragment fragment,
                                                    IReadOnlyList<IClassifiedGrainPoint> candidatePoints, IPropertyCalculator propertyCalculator,
                                                    double backgroundBseThreshold, CompositionalRange porosity,
                                                    Rendario.Applications.WelterenMineral.Report.Query.Common.Densitygcm3 porosityDensity, bool forceAssignAllPoints);

        /// <summary>
        /// The result groups the points by dominant compositional range, so callers look points up
        /// per range through ClassifiedParticlePoints.
        /// </summary>
        ClassifiedParticlePoints GenerateNeighbouringAssociationLookup(IPropertyCalculator propertyCalculator, IDominantPoint backgroundDominantPoint,
                                                                       ISet<Point> particlePerimeter, IReadOnlyCollection<IDominantPoint> dominantPoints);
    }

    /// <summary>
    /// Joins fragment outlines into one outer outline.
    /// </summary>
    public interface IPerimeterMerge
    {
        Point[] JoinPerimeters(ICollection<Point[]> particleFragmentPerimeters);
    }
}
