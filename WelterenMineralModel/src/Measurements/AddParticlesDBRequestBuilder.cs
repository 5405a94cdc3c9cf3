using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Welteren.BulkInsert;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// Builds an instance of AddParticlesRequest from a stream of classified pixel results
    /// </summary>
    public class AddParticlesDBRequestBuilder
    {
        private readonly Guid _sampleClassificationId;
        private readonly IMineralDatabase _mineralDatabase;
        private int _pixelsRemaining;
        private readonly Rectangle _imageBoundingRect;

        // Mineral names to Image layers
        private readonly ConcurrentDictionary<SolidSolutionCompositionalRangeId, ImageLayer> _imageLayers = new ConcurrentDictionary<SolidSolutionCompositionalRangeId, ImageLayer>();
        
        /// <summary>
        /// Create a new instance
        /// </summary>
        /// <param name="sampleClassificationId"></param>
        /// <param name="pixelPositions">The x-ray pixel positions to be used to create this instance. The image bounding rectangle is computed from these, and is fixed from then on.</param>
        public AddParticlesDBRequestBuilder(Guid sampleClassificationId, IMineralDatabase mineralDatabase, IEnumerable<IXRayPosition> pixelPositions)
        {
            _sampleClassificationId = sampleClassificationId;
            _mineralDatabase = mineralDatabase;
            // Counts down once per classified pixel; the request is issued when it reaches zero.
            _pixelsRemaining = pixelPositions.Count();
            _imageBoundingRect = GetParticleGeometry(pixelPositions);
        }

        #region Implementation

        /// <summary>
        /// Right and Bottom are already exclusive in System.Drawing, so the extra 1 widens each
        /// side by one; e.g. Left 10, Right 20 gives width 11.
        /// </summary>
        private static Rectangle GetParticleGeometry(IEnumerable<IXRayPosition> particlePixels)
        {
            int left = int.MaxValue;
            int right = int.MinValue;
            int top = int.MaxValue;
            int bottom = int.MinValue;
            foreach (var pos in particlePixels)
            {
                left = Math.Min(left, pos.RepresentedRegion.Bounds.Left);
                top = Math.Min(top, pos.RepresentedRegion.Bounds.Top);
                right = Math.Max(right, pos.RepresentedRegion.Bounds.Right);
                bottom = Math.Max(bottom, pos.RepresentedRegion.Bounds.Bottom);
            }
            // With no positions the extremes stay at their seeds and this subtraction overflows.
            return new Rectangle(left, top, right - left + 1, bottom - top + 1);
        }

        #endregion Implementation

        /// <summary>
        /// Add a pixel classification result into the particle definition
        /// </summary>
        public void AddPixelClassification(PointClassificationResult classification, IDbDataInserter dbDataInserter)
        {
            foreach (var concPair in classification.MineralConcentrationsNormalised)
            {
                AddPixelClassification(concPair.Key, classification.Pixel.RepresentedRegion.IncludedPixels, (float)concPair.Value.Concentration);
            }
            // Create the database insert request
            if (Interlocked.Decrement(ref _pixelsRemaining) == 0)
            {
                 dbDataInserter.AddParticles(GetRequest());
            }
        }

        /// <summary>
        /// Add a pixel classification result into the particle definition
        /// </summary>
        public void AddPixelClassification(SolidSolutionCompositionalRangeId key, IEnumerable<Point> pixelCoordinates, float intensity)
        {
            // Create a blank image if none exists in the dictionary
            ImageLayer imageLayer = _imageLayers.GetOrAdd(key, _ => 
            {
                // GetOrAdd may run this factory more than once under contention, but only one
                // layer is stored.
                var layer = new ImageLayer
                {
                    ImageType = ImageLayer.ImageTypeEnum.Mineral,
                    LayerName = key.AsUniqueString(),
                    LayerId = key // Store for mapping back to db later
                };
                // Indexed [x, y] relative to the bounding rectangle's top-left corner.
                layer.Intensities = new float[_imageBoundingRect.Width, _imageBoundingRect.Height];
                return layer;
            });

            // Fill in pixel-by-pixel
            foreach (var pixel in pixelCoordinates)
            {
                // Layer writes are not locked; a later pixel at the same point overwrites the
                // earlier intensity.
                imageLayer.Intensities[pixel.X - _imageBoundingRect.X, pixel.Y - _imageBoundingRect.Y] = intensity;
            }
        }

        /// <summary>
        /// Return the new AddParticlesRequest object 
        /// </summary>
        public AddParticlesRequest GetRequest()
        {
            AddParticlesRequest request = new AddParticlesRequest();
            request.ClassificationId = _sampleClassificationId;

            // All layers go into a single particle covering the whole bounding rectangle.
            request.Particles = new []
            {
                new Particle
                {
                    ImageLayers = _imageLayers.Values.ToArray()
                }
            };

            return request;
        }
    }
}
