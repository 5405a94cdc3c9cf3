/*
 * Splits a tile's BSE image into particle fragments. A first-pass splitter finds the initial
 * particles, then each particle is split again by the splitters named in a fixed order list. The
 * final pieces become fragments with outlines in tile-image coordinates. FindParticleFragments
 * rebuilds all three splitters on every call, so SaveTestingResults and Dispose act on the
 * splitters of the most recent call. Splitting runs up to four passes with growing strength values
 * and stops as soon as a pass leaves the particle count unchanged; within a pass, every piece is
 * split recursively until it no longer divides.
 */
namespace ImageProcessing.ParticleProcessing
{
    using ClassifiedResult.Id;
    using ClassifiedResult.Interface.DataSource;
    using ClassifiedResult.Interface.Particles;
    using ClassifiedResult.Types;
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Emgu.CV.Structure;
    using Emgu.CV.Util;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Threading;
    using ClassifiedResult.Types.Particles;

    public class ParticlesSplitterMLA : IParticlesSplitter, IDisposable
    {
        #region Split Order

        /// <summary>
        /// Ordered groups of split types: DeagglomerateSingleImage tries them group by group for
        /// each particle, and SaveTestingResults walks the same list. It holds one group containing
        /// only T, so only the T splitter is run on particles.
        /// </summary>
        private List<List<SplitType>> defaultDeaggOrder = new List<List<SplitType>>
        {
            new List<SplitType> { SplitType.T },
        };

        #endregion

        #region Splitter Typee

        /// <summary>
        /// The switches in this class handle only E and T; any other value reaching them throws.
        /// </summary>
        private enum SplitType
        {
            E,
            T,
            F
        }

        #endregion

        private IParticleFragmentFactory<byte> _particleFragmentFactory = null;

        /// <summary>
        /// Maximum number of splitting passes run by SplitProcessingParticles.
        /// </summary>
        private const int _iterationTimes = 4;
        /// <summary>
        /// Values reached on the last pass; earlier passes use smaller values, as computed in
        /// CalculateEDeaggAmmount and CalculateTDeaggPercent.
        /// </summary>
        private const int _eDeaggAmount = 6;
        private const int _tDeaggPercent = 6;
        private const int E_STEP_SIZE = 1;
        private const int T_STEP_SIZE = 1;

        // Splitting Algorithms
        private EDeagg eDeaggSplitter = null;
        private FirstPassSplitter firstPassSplitter;
        private TDeagg tDeaggSplitter = null;

        /// <summary>
        /// Only the fragment factory is injected; the splitters themselves are created for each
        /// call in CreateSplitters.
        /// </summary>
        public ParticlesSplitterMLA(IParticleFragmentFactory<byte> particleFragmentFactory)
        {
            _particleFragmentFactory = particleFragmentFactory;
        }

        /// <summary>
        /// Runs the whole pipeline for one tile. The minimum size and both background thresholds go
        /// to every splitter and are copied into the result's params. produceTestingResults is
        /// passed down to each Deagglomerate call.
        /// </summary>
        public IParticlesSeparationResult FindParticleFragments(
            ITile tile,
            Image<Gray, byte> tileBseImage,
            int minimumParticleSizePixel,
            short upperBackgroundThreshold,
            short lowerBackgroundThreshold,
            CancellationToken cancellationToken,
            bool produceTestingResults = false)
        {
            // Finding Particles
            // Create splitters
            CreateSplitters(
                tileBseImage,
                minimumParticleSizePixel,
                upperBackgroundThreshold,
                lowerBackgroundThreshold);

            // Run First Pass.
            List<ProcessingParticle> firstPassParticles = GenerateFirstPassProcessingParticles();

            // Iterative re-splitting of the first-pass particles; see SplitProcessingParticles for
            // the stop rule.
            List<ProcessingParticle> finalParticles = SplitProcessingParticles(
                firstPassParticles,
                produceTestingResults,
                cancellationToken);

            return CreateParticlesSeparationResults(
                tile,
                minimumParticleSizePixel, 
                upperBackgroundThreshold, 
                lowerBackgroundThreshold, 
                finalParticles);
        }

        /// <summary>
        /// For each type in defaultDeaggOrder, adds that splitter's total time to the sum, has it
        /// save its step images into destinationDirectory, and appends its steps. A type listed
        /// twice is counted and saved twice. The splitters read here are those created by the
        /// latest FindParticleFragments call.
        /// </summary>
        public IParticleSplittingTestResults SaveTestingResults(string destinationDirectory)
        {
            IParticleSplittingTestResults particleSplittingTestingResults = new ParticleSplittingTestResults();
            foreach (var successiveSplitTypes in defaultDeaggOrder)
            {
                foreach (var splitType in successiveSplitTypes)
                {
                    switch (splitType)
                    {
                        case SplitType.E:
                            {
                                particleSplittingTestingResults.TotalProcessingTime
                                    += eDeaggSplitter.TestingResults.TotalProcessingTime;
                                eDeaggSplitter.TestingResults.SaveResults(destinationDirectory);
                                particleSplittingTestingResults.StepResults.AddRange(
                                    eDeaggSplitter.TestingResults.StepResults);
                            };
                            break;
                        case SplitType.T:
                            {
                                particleSplittingTestingResults.TotalProcessingTime
                                    += tDeaggSplitter.TestingResults.TotalProcessingTime;
                                tDeaggSplitter.TestingResults.SaveResults(destinationDirectory);
                                particleSplittingTestingResults.StepResults.AddRange(
                                    tDeaggSplitter.TestingResults.StepResults);
                            }
                            break;
                        default:
                            {
                                var exception = new Exception("unknown splitter type");
                                throw exception;
                            }
                    }
                }
            }

            return particleSplittingTestingResults;
        }

        private ParticlesSeparationResult CreateParticlesSeparationResults(
            ITile tile, 
            int minimumParticleSizePixel, 
            short upperBackgroundThreshold, 
            short lowerBackgroundThreshold, 
            List<ProcessingParticle> finalParticles)
        {
            // The params record the thresholds and minimum size used, together with an empty
            // dictionary.
            var particleSeparationParams = new ParticlesSeparationParams(
                    upperBackgroundThreshold, 
                    lowerBackgroundThreshold, 
                    minimumParticleSizePixel, 
                    new Dictionary<string, object>());

            return new ParticlesSeparationResult(
                CreateParticleFragments(finalParticles, tile),
                particleSeparationParams);
        }

        private List<ProcessingParticle> GenerateFirstPassProcessingParticles()
        {
            var firstPassParticles = firstPassSplitter.FirstPassDeagg();
            return firstPassParticles;
        }

        /// <summary>
        /// Builds fresh E, T and first-pass splitters over the same image and thresholds, replacing
        /// any from an earlier call. The E splitter is built even though the order list does not
        /// run it, because SaveTestingResults and OnDispose read it.
        /// </summary>
        private void CreateSplitters(
            Image<Gray, byte> tileBseImage, 
            int minimumParticleSizePixel, 
            short upperBackgroundThreshold, 
            short lowerBackgroundThreshold)
        {
            eDeaggSplitter = new EDeagg(
                tileBseImage,
                upperBackgroundThreshold,
                lowerBackgroundThreshold,
                minimumParticleSizePixel);

            tDeaggSplitter = new TDeagg(
                tileBseImage, 
                upperBackgroundThreshold, 
                lowerBackgroundThreshold, 
                minimumParticleSizePixel);
               
            firstPassSplitter = new FirstPassSplitter(
                tileBseImage,
                upperBackgroundThreshold, 
                lowerBackgroundThreshold,
                minimumParticleSizePixel);
        }

        /// <summary>
        /// Numbers fragments from 0 in list order. Each mask is traced for external contours and
        /// only the first contour is used: its polygon area becomes greensCount, while pixelCount
        /// counts nonzero mask pixels, so the two generally differ. Contour points are shifted by
        /// the particle's offsets into tile-image coordinates; for example, (2, 5) with offsets
        /// (100, 40) becomes (102, 45).
        /// </summary>
        private IList<IParticleFragment<byte>> CreateParticleFragments(List<ProcessingParticle> processedParticles, ITile tile)
        {
            var particleFragments = new List<IParticleFragment<byte>>();
            uint fragmentId = 0;
            foreach (var inputImage in processedParticles)
            {
                var particleFragmentId = new ParticleFragmentId(fragmentId);
                using (var contours = new VectorOfVectorOfPoint())
                {
                    CvInvoke.FindContours(
                        inputImage.Mask,
                        contours,
                        null,
                        RetrType.External,
                        ChainApproxMethod.ChainApproxSimple);
                    
                    int pixelCount = CvInvoke.CountNonZero(inputImage.Mask);
                    double greensCount = CvInvoke.ContourArea(contours[0]);
                    var points = contours.ToArrayOfArray().First();
                    var translatedPerimeter = new Point[points.Length];
                    for (int i = 0; i < points.Length; i++)
                    {
                        translatedPerimeter[i] = new Point(points[i].X + inputImage.XOffsetFromTileImage, points[i].Y + inputImage.YOffsetFromTileImage);
                    }
                    var particleFragment = BuildParticleFragment(tile, inputImage.BoundingRectangle, particleFragmentId,
                        inputImage.Mask, inputImage.BseData, translatedPerimeter, pixelCount, greensCount);

                    particleFragments.Add(particleFragment);
                    fragmentId++;
                }
            }

            return particleFragments;
        }

        /// <summary>
        /// The boundary lookup gets Left/Top and Right/Bottom, where Right = Left + Width and
        /// Bottom = Top + Height, one past the last pixel. The mask and BSE pixels are handed over
        /// as the images' Data arrays.
        /// </summary>
        private IParticleFragment<byte> BuildParticleFragment(
            ITile tile, 
            Rectangle boundingRect, 
            ParticleFragmentId fragmentId, 
            Image<Gray, byte> particleMask, 
            Image<Gray, byte> particleBSE, 
            Point[] perimeter, 
            int pixelCount,
            double greensCount)
        {
            var particleBoundaryLookup = ParticleExtensions.CreateNewParticleBoundaryLookup(
                tile, 
                new Point(
                    boundingRect.Left,
                    boundingRect.Top),
                new Point(
                    boundingRect.Right,
                    boundingRect.Bottom));

            return _particleFragmentFactory.Create(
                        tile.TileId,
                        fragmentId,
                        boundingRect.Left,
                        boundingRect.Top,
                        boundingRect.Width,
                        boundingRect.Height,
                        particleBoundaryLookup,
                        particleMask.Data,
                        particleBSE.Data,
                        perimeter,
                        pixelCount,
                        greensCount);
        }

        /// <summary>
        /// Each pass re-splits every particle from the previous pass, with amounts that grow as the
        /// remaining-pass counter falls: counters 4, 3, 2 and 1 give an E amount and T percent of
        /// 3, 4, 5 and 6. If a pass ends with as many particles as it started with, that pass's
        /// list is returned at once. Otherwise the input list is cleared, dropping its references,
        /// and the next pass runs.
        /// </summary>
        private List<ProcessingParticle> SplitProcessingParticles(
            List<ProcessingParticle> processingParticles,
            bool produceTestingResults,
            CancellationToken cancellationToken)
        {
            // Keyed by pass number; key 0 holds the first-pass input.
            var resultDictionary = new Dictionary<int, List<ProcessingParticle>>();
            int i = 0;
            resultDictionary.Add(i, processingParticles);
            for (int iterations = _iterationTimes; iterations > 0; iterations--)
            {
                i++;
                int eDeaggAmount = CalculateEDeaggAmmount(iterations);
                int tDeaggPercent = CalculateTDeaggPercent(iterations);
                resultDictionary.Add(i, PerformSplittingAttempt(resultDictionary[i - 1], eDeaggAmount, tDeaggPercent, produceTestingResults, cancellationToken));
                if (resultDictionary[i].Count == resultDictionary[i - 1].Count)
                {
                    return resultDictionary[i];
                }
                resultDictionary[i - 1].Clear();
            }

            // Every pass changed the count, so the last pass, key 4, is returned.
            return resultDictionary[resultDictionary.Keys.Max()];
        }

        /// <summary>
        /// Returns _tDeaggPercent - (i - 1) clamped at zero; i = 4 gives 6 - 3 = 3.
        /// </summary>
        private int CalculateTDeaggPercent(int i)
        {
            int tDeaggPercentInternal = _tDeaggPercent - (i - 1);
            tDeaggPercentInternal = Math.Max(0, tDeaggPercentInternal);
            return tDeaggPercentInternal;
        }

        /// <summary>
        /// Splits every particle of one pass and concatenates the pieces in input order.
        /// </summary>
        private List<ProcessingParticle> PerformSplittingAttempt(
            List<ProcessingParticle> processingParticles, 
            int eDeaggAmount, 
            int tDeaggPercent, 
            bool produceTestingResults,
            CancellationToken cancellationToken)
        {
            var results = new List<ProcessingParticle>();
            foreach (var input_img in processingParticles)
            {
                results.AddRange(DeaggAuto(input_img, eDeaggAmount, tDeaggPercent, produceTestingResults, cancellationToken));
            }

            return results;
        }

        /// <summary>
        /// Same formula as the T percent: _eDeaggAmount - (i - 1), never below zero.
        /// </summary>
        private int CalculateEDeaggAmmount(int i)
        {
            int eDeaggAmountInternal = _eDeaggAmount - (i - 1);
            eDeaggAmountInternal = Math.Max(0, eDeaggAmountInternal);
            return eDeaggAmountInternal;
        }

        /// <summary>
        /// Splits one particle recursively with fixed amounts. A piece that comes back as exactly
        /// one particle is final; otherwise each piece is split again. A split that returns zero
        /// pieces removes the particle from the output.
        /// </summary>
        private List<ProcessingParticle> DeaggAuto(
            ProcessingParticle inputProcessingParticle, 
            int eDeaggAmount, 
            int tDeaggPercent,
            bool produceTestingResults,
            CancellationToken cancellationToken)
        {
            var results = DeagglomerateSingleImage(
                inputProcessingParticle, 
                eDeaggAmount, 
                tDeaggPercent, 
                produceTestingResults,
                cancellationToken);

            if (results.Count == 1) return results;

            var combinedResults = new List<ProcessingParticle>();
            foreach (var item in results)
            {
                combinedResults.AddRange(DeaggAuto(
                    item, 
                    eDeaggAmount, 
                    tDeaggPercent,
                    produceTestingResults,
                    cancellationToken));
            }

            return combinedResults;
        }

        /// <summary>
        /// Tries the split types in order and returns the first result that is not exactly one
        /// piece, whether that is zero pieces or several. Both splitters receive both the E amount
        /// and the T percent. If every type leaves the particle whole, the input comes back in a
        /// one-element list, which DeaggAuto treats as final.
        /// </summary>
        private List<ProcessingParticle> DeagglomerateSingleImage(
            ProcessingParticle inputProcessingParticle, 
            int eDeaggAmount, 
            int tDeaggPercent,
            bool produceTestingResults,
            CancellationToken cancellationToken)
        {
            foreach (var deaggOrders in defaultDeaggOrder)
            {
                foreach (var splitType in deaggOrders)
                {
                    switch(splitType)
                    {
                        case SplitType.E :
                            {
                                var results = eDeaggSplitter.Deagglomerate(
                                    inputProcessingParticle,
                                    eDeaggAmount,
                                    tDeaggPercent,
                                    cancellationToken,
                                    produceTestingResults);

                                if (results.Count != 1) 
                                {
                                    return results.ToList();
                                }
                            };
                            break;
                        case SplitType.T :
                            {
                                var results = tDeaggSplitter.Deagglomerate(
                                    inputProcessingParticle,
                                    eDeaggAmount,
                                    tDeaggPercent,
                                    cancellationToken,
                                    produceTestingResults);

                                if (results.Count != 1) 
                                {
                                    return results.ToList();
                                }
                            }
                            break;
                        default :
                            {
                                var exception = new Exception("unknown splitter type");
                                throw exception;
                            }
                    }
                }
            }

            return new List<ProcessingParticle>
            {
                inputProcessingParticle
            };
        }

        #region IDisposable

        /// <summary>
        /// Keeps OnDispose from running twice through Dispose.
        /// </summary>
        private bool disposed = false;

        public void Dispose()
        {
            if (!this.disposed)
            {
                this.OnDispose(true);
                this.disposed = true;             
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Only the disposing branch does work, disposing the E splitter's testing results; the
        /// finalizer path does nothing.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                eDeaggSplitter.TestingResults.Dispose();
            }
        }

        ~ParticlesSplitterMLA()
        {
            this.OnDispose(false);
        }
        #endregion
    }
}
