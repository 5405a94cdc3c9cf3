/*
 * Splits a grayscale tile image into particle fragments by thresholding, eroding and re-dilating
 * it, then tracing the outer contour of each remaining blob. FindParticleFragments drives the
 * flow: PrepareImageForParticulation yields a binary zone image. Each contour is filled into a
 * scratch mask, cropped to its bounding box and used to copy the matching grayscale pixels. The
 * fragment factory then turns these, with a perimeter shifted by the tile's offset, into an
 * IParticleFragment. ROIs on the scratch image and on the caller's image are set and reset per
 * contour, so contours are handled strictly one at a time.
 */
using ClassifiedResult.BasicMeasurements;
using ClassifiedResult.Id;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.Types;
using ClassifiedResult.Types.Particles;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace ImageProcessing.ParticleProcessing
{
    public class ParticlesSplitterOld : IParticlesSplitter, IDisposable
    {
        /// <summary>
        /// Lower bound on erosion iterations; PrepareImageForParticulation uses the larger of this
        /// and the size hint.
        /// </summary>
        public int MinimumErosionCycles { get; set; } = 1;
        private IParticleFragmentFactory<byte> _particleFragmentFactory;


        public ParticlesSplitterOld(IParticleFragmentFactory<byte> particleFragmentFactory)
        {
            _particleFragmentFactory = particleFragmentFactory;
        }

        /// <summary>
        /// Returns null when no tile is given, and FindParticleFragments then drops that contour;
        /// otherwise it defers to the tile-based overload.
        /// </summary>
        private IParticleFragment<byte> BuildParticleFragment(
            Rectangle boundingRect,
            ParticleFragmentId fragmentId,
            Image<Gray, byte> particleMask,
            Image<Gray, byte> particleBse,
            Point[] perimeter,
            int pixelCountIncludingInternalPorosity,
            double greensCount,
            ITile tile = null)
        {
            IParticleFragment<byte> fragment = null;

            if (tile != null)
            {
                fragment = BuildParticleFragment(tile, boundingRect, fragmentId, particleMask, particleBse, perimeter, pixelCountIncludingInternalPorosity, greensCount);
            }

            return fragment;
        }

        private IParticleFragment<byte> BuildParticleFragment(ITile tile, Rectangle boundingRect, ParticleFragmentId fragmentId, Image<Gray, byte> particleMask, Image<Gray, byte> particleBSE, Point[] perimeter, int pixelCountIncludingInternalPorosity, double greensCount)
        {
            // The corners passed are the rectangle's Left/Top and its exclusive Right/Bottom, that
            // is Left+Width and Top+Height.
            Dictionary<PixelEdge, bool> lookup = tile.CreateNewParticleBoundaryLookup(new Point(boundingRect.Left, boundingRect.Top), new Point(boundingRect.Right, boundingRect.Bottom));

            return _particleFragmentFactory.Create(
                tile.TileId,
                fragmentId,
                boundingRect.Left,
                boundingRect.Top,
                boundingRect.Width,
                boundingRect.Height,
                lookup,
                particleMask.Data,
                particleBSE.Data,
                perimeter,
                pixelCountIncludingInternalPorosity,
                greensCount);
        }

        private Image<Gray, byte> PrepareImageForParticulation(byte[,,] pixelData, short backgroundThreshold, int minimumParticleSizePixels)
        {
            // Example: with MinimumErosionCycles 1 and a hint of 4, the mask is eroded 4 times and
            // then dilated 12 times with the 3×3 cross.
            int erosionCount = Math.Max(MinimumErosionCycles, minimumParticleSizePixels);
            int dilationCount = 3 * erosionCount;

            // Pixels brighter than the threshold become 255 and the rest 0. Erosion removes blobs
            // too thin to survive and cuts narrow necks, and dilating three times as far regrows
            // what survives beyond its old extent.
            using (Image<Gray, byte> purityImage = new Image<Gray, byte>(pixelData))
            using (Image<Gray, byte> maskedImage = purityImage.ThresholdBinary(new Gray(backgroundThreshold), new Gray(255)))
            using (Mat MorphKernel = CvInvoke.GetStructuringElement(ElementShape.Cross, new Size(3, 3), new Point(1, 1)))
            using (Image<Gray, byte> particleFragmentsImage = maskedImage.MorphologyEx(MorphOp.Erode, MorphKernel, new Point(-1, -1), erosionCount, BorderType.Constant, default(MCvScalar)))
            using (Image<Gray, byte> enlargedParticlesImage = particleFragmentsImage.MorphologyEx(MorphOp.Dilate, MorphKernel, new Point(-1, -1), dilationCount, BorderType.Constant, default(MCvScalar)))
            {
                Image<Gray, byte> particleFattenedErodedParticleImage = new Image<Gray, byte>(purityImage.Width, purityImage.Height);

                // ANDing clips the regrown blobs to pixels that were foreground after
                // thresholding, so blobs removed entirely by erosion stay removed. The caller owns
                // and must dispose the returned image.
                CvInvoke.BitwiseAnd(enlargedParticlesImage, maskedImage, particleFattenedErodedParticleImage);

                return particleFattenedErodedParticleImage;
            }
        }

        public IParticlesSeparationResult FindParticleFragments(ITile tile, Image<Gray, byte> tileBseImage, int minimumParticleSizePixelHint, short upperBackgroundThreshold, short lowerBackgroundThreshold, CancellationToken cancellationToken, bool produceTestingResults = false)
        {
            var fragments = new List<IParticleFragment<byte>>();

            // Scratch canvas the size of the tile; each contour is filled in, copied out and
            // erased again, so it holds at most one particle at a time.
            var collectionImage = new Image<Gray, byte>(tileBseImage.Width, tileBseImage.Height);

            using (var particleZoneImage = PrepareImageForParticulation(tileBseImage.Data, upperBackgroundThreshold, minimumParticleSizePixelHint))
            using (VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint())
            {
                // External retrieval keeps only outermost contours, so holes inside a particle
                // yield no fragments, and ChainApproxNone keeps every boundary pixel.
                CvInvoke.FindContours(particleZoneImage, contours, null, RetrType.External, ChainApproxMethod.ChainApproxNone);

                for (int i = 0; i < contours.Size; i++)
                {
                    // Fragment ids are the contour indexes 0..n-1, unique only within this call.
                    ParticleFragmentId fragmentId = new ParticleFragmentId((uint)i);

                    // Thickness -1 fills the contour, so enclosed holes become part of the mask.
                    CvInvoke.DrawContours(collectionImage, contours, i, new MCvScalar(255, 255, 255), -1);

                    Rectangle boundingRect = CvInvoke.BoundingRectangle(contours[i]);

                    collectionImage.ROI = boundingRect;

                    using (Image<Gray, byte> particleMask = collectionImage.Copy())
                    {
                        tileBseImage.ROI = boundingRect;

                        // Copying through the mask keeps grayscale values only under this
                        // particle's fill; other pixels in the box, including parts of
                        // neighbouring particles, come out as 0.
                        using (Image<Gray, byte> particleBSE = tileBseImage.Copy(particleMask))
                        {
                            // Counts filled pixels with holes included. ContourArea below is the
                            // polygon area through the boundary pixel centres and is generally
                            // smaller: a filled 3×3 square counts 9 pixels but has contour area 4.
                            int pixelCountIncludingInternalPorosity = CvInvoke.CountNonZero(particleMask);

                            double greensCount = CvInvoke.ContourArea(contours[i]);

                            Point[] particleFragmentPerimeter = GetParticleFragmentPerimeter(tile, contours[i]);

                            var fragment = BuildParticleFragment(boundingRect, fragmentId, particleMask, particleBSE, particleFragmentPerimeter, pixelCountIncludingInternalPorosity, greensCount, tile);

                            if (fragment != null)
                                fragments.Add(fragment);
                        }

                        // ROIs must be cleared before drawing again, because the contours hold
                        // full-tile coordinates.
                        collectionImage.ROI = Rectangle.Empty;
                        tileBseImage.ROI = Rectangle.Empty;

                        //Clean up
                        CvInvoke.DrawContours(collectionImage, contours, i, new MCvScalar(0, 0, 0), -1);
                        // Erasing the fill keeps the next mask free of this particle. The
                        // one-pixel white outline is written into the caller's tileBseImage and
                        // stays there after the call.
                        CvInvoke.DrawContours(tileBseImage, contours, i, new MCvScalar(255, 255, 255), 1);
                    }
                }
            }

            return new ParticlesSeparationResult(fragments, null);
        }



        public IParticleSplittingTestResults SaveTestingResults(string destinationDirectory)
        {
            // Ignores destinationDirectory and returns a new ParticleSplittingTestResults without
            // writing anything.
            return new ParticleSplittingTestResults();
        }


        private Point[] GetParticleFragmentPerimeter(ITile tile, VectorOfPoint rawPerimeterInTile)
        {
            Point[] ozPerimeterPoints = rawPerimeterInTile.ToArray();
            Point[] convertedPoints = new Point[ozPerimeterPoints.Length];
            for (int i = 0; i < convertedPoints.Length; i++)
            {
                Point pointInTile = new Point(ozPerimeterPoints[i].X, ozPerimeterPoints[i].Y);
                // Example: (5,7) in a tile at left 100, top 200 becomes (105,207); the points are
                // relative to the tile's position, not to the bounding rectangle.
                pointInTile.Offset(tile.Left(), tile.Top());
                convertedPoints[i] = pointInTile;
            }

            return convertedPoints;
        }

      
        #region Dispose Pattern

        private bool disposed;
        /// <summary>
        /// The flag makes repeated calls no-ops, and suppressing finalization stops the finalizer
        /// from calling OnDispose again.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Releases nothing here; an override receives disposing false when called from the
        /// finalizer.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        { }
        ~ParticlesSplitterOld()
        {
            OnDispose(false);
        }
        #endregion
    }
}
