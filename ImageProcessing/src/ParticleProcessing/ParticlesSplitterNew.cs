/*
 * Splits one tile's BSE image into particle fragments in two stages. FirstPassSplitter thresholds
 * the image into particles, and an EDeagg built on the same image and thresholds then splits each
 * of those particles using EDeaggAmount. For every resulting piece, its external contour (moved
 * into tile-image coordinates), its bounds, mask and BSE data become one fragment with a running
 * id. The EDeagg from the latest FindParticleFragments call is kept in a field, and
 * SaveTestingResults reads from it, so that method reports on the most recent split.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using ClassifiedResult.Id;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.Types.Particles;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace ImageProcessing.ParticleProcessing
{
    /// <summary>
    /// Distance transform based split: the thresholded particles of the first pass are each split by EDeagg
    /// (distance map, submerge to the cores, regrow), and every piece becomes a fragment.
    /// </summary>
    public class ParticlesSplitterNew : IParticlesSplitter, IDisposable
    {
        /// <summary>
        /// How far below the deepest distance level the cores are cut (EDeagg's amount).
        /// </summary>
        public int EDeaggAmount { get; set; } = 6;

        private readonly IParticleFragmentFactory<byte> _particleFragmentFactory;
        /// <summary>
        /// This is replaced on every FindParticleFragments call and stays null until the first one,
        /// which SaveTestingResults checks for.
        /// </summary>
        private EDeagg _eDeaggSplitter;

        public ParticlesSplitterNew(IParticleFragmentFactory<byte> particleFragmentFactory)
        {
            _particleFragmentFactory = particleFragmentFactory;
        }

        public IParticlesSeparationResult FindParticleFragments(ITile tile, Image<Gray, byte> tileBseImage, int minimumParticleSizePixelHint,
                                                                short upperBackgroundThreshold, short lowerBackgroundThreshold,
                                                                CancellationToken cancellationToken, bool produceTestingResults = false)
        {
            var firstPassParticles = new FirstPassSplitter(tileBseImage, upperBackgroundThreshold, lowerBackgroundThreshold,
                                                           minimumParticleSizePixelHint).FirstPassDeagg();
            _eDeaggSplitter = new EDeagg(tileBseImage, upperBackgroundThreshold, lowerBackgroundThreshold, minimumParticleSizePixelHint);

            var splitParticles = new List<ProcessingParticle>();
            foreach (var particle in firstPassParticles)
            {
                // The cancellation token and the testing flag reach only this stage, because the
                // first pass is given neither.
                splitParticles.AddRange(_eDeaggSplitter.Deagglomerate(particle, EDeaggAmount, 0, cancellationToken, produceTestingResults));
            }

            var fragments = new List<IParticleFragment<byte>>();
            // Ids restart at 0 on each call, so they are unique only within one tile's result.
            uint fragmentId = 0;
            foreach (var particle in splitParticles)
            {
                using (var contours = new VectorOfVectorOfPoint())
                {
                    // External retrieval with no chain approximation keeps every boundary pixel of
                    // the outer contours only, so holes in the mask leave no trace in the
                    // perimeter.
                    CvInvoke.FindContours(particle.Mask, contours, null, RetrType.External, ChainApproxMethod.ChainApproxNone);
                    // Only the first contour is used. Contour points are relative to the particle
                    // mask, and adding the offsets moves them into the tile image: with offsets
                    // (40, 10), the point (2, 3) becomes (42, 13).
                    var perimeter = contours[0].ToArray()
                                               .Select(p => new Point(p.X + particle.XOffsetFromTileImage, p.Y + particle.YOffsetFromTileImage))
                                               .ToArray();
                    var bounds = particle.BoundingRectangle;
                    // The fragment gets two area measures. CountNonZero counts the mask's set
                    // pixels, while ContourArea measures the polygon through the boundary pixel
                    // positions, which encloses less. The boundary lookup spans from the bounds'
                    // top-left to their exclusive bottom-right corner.
                    fragments.Add(_particleFragmentFactory.Create(tile.TileId, new ParticleFragmentId(fragmentId++), bounds.Left, bounds.Top,
                                                                  bounds.Width, bounds.Height,
                                                                  tile.CreateNewParticleBoundaryLookup(bounds.Location,
                                                                                                       new Point(bounds.Right, bounds.Bottom)),
                                                                  particle.Mask.Data, particle.BseData.Data, perimeter,
                                                                  CvInvoke.CountNonZero(particle.Mask), CvInvoke.ContourArea(contours[0])));
                }
            }

            // Besides the thresholds and the size hint, the parameters record EDeaggAmount under
            // its property name, so a result shows which amount produced it.
            return new ParticlesSeparationResult(fragments,
                                                 new ParticlesSeparationParams(upperBackgroundThreshold, lowerBackgroundThreshold,
                                                                               minimumParticleSizePixelHint,
                                                                               new Dictionary<string, object> { { nameof(EDeaggAmount), EDeaggAmount } }));
        }

        public IParticleSplittingTestResults SaveTestingResults(string destinationDirectory)
        {
            // If no split has run yet, an empty result is returned and nothing is written.
            var results = new ParticleSplittingTestResults();
            if (_eDeaggSplitter != null)
            {
                _eDeaggSplitter.TestingResults.SaveResults(destinationDirectory);
                results.TotalProcessingTime = _eDeaggSplitter.TestingResults.TotalProcessingTime;
                results.StepResults.AddRange(_eDeaggSplitter.TestingResults.StepResults);
            }
            return results;
        }

        public void Dispose()
        {
        }
    }
}
