/*
 * Splits classified grain points into connected regions clipped to a particle fragment's mask,
 * then works out which regions touch each other and for how long. FitGrainsToMask ANDs each
 * candidate's mask with the fragment mask and turns every outer contour of the result into a
 * DominantPoint. GenerateNeighbouringAssociationLookup and CalculateGrainRegionMetadata take those
 * regions and find each one's nearby regions through a KD tree. CreateAssociationMetadata paints
 * the region and its neighbours into a small label image and samples the four neighbours of every
 * perimeter point, so touching pixels become lengths in microns. _maxProcessingThreads caps the
 * parallel neighbour work, so DisableParallelProcessing must be called before that work starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils;
using ImageProcessing.GrainProcessing;

namespace ImageProcessing.ParticleProcessing
{
    public class GrainFusing : IGrainFusing
    {
        private readonly MCvScalar _maskColour;

        /// <summary>
        /// Four-connected offsets (above, below, left, right) that CheckFourWayPoints samples
        /// around each perimeter point.
        /// </summary>
        private readonly Point[] _pointTesting;

        /// <summary>
        /// Sets both MaxDegreeOfParallelism in CalculateGrainRegionMetadata and the slot count of
        /// the semaphore made in GenerateNeighbouringAssociationLookup.
        /// </summary>
        private int _maxProcessingThreads = Environment.ProcessorCount;

        public GrainFusing()
        {
            _maskColour = new MCvScalar(255, 0, 0);

            _pointTesting = new[]
                                {
                                    new Point(0, -1), new Point(0, 1), new Point(-1, 0), new Point(1, 0)
                                };
        }

        /// <summary>
        /// With a value of 1, the neighbour pass runs one region at a time. FitGrainsToMask does
        /// not read this field.
        /// </summary>
        public void DisableParallelProcessing()
        {
            _maxProcessingThreads = 1;
        }

        /// <summary>
        /// Results are stored by index, so the output list has the same order as candidateRegions.
        /// Each slot is written by exactly one iteration, which is why the plain array needs no
        /// lock. The semaphore comes from the caller and can limit concurrency across several calls
        /// that share it.
        /// </summary>
        public IList<DominantPoint> CalculateGrainRegionMetadata(
            IPropertyCalculator propertyCalculator,
            DominantPoint backgroundDominantPoint,
            ISet<Point> particlePerimeter,
            IList<DominantPoint> candidateRegions,
            Semaphore semaphore)
        {
            var candidateRegionBag = new DominantPoint[candidateRegions.Count];

            var kdGrains = new List<IKDGrain>();
            foreach (var region in candidateRegions)
            {
                kdGrains.Add(new KDGrain(region));
            }

            var kdTree = new KDGrainTree(kdGrains);

            Parallel.For(
                0,
                kdGrains.Count,
                new ParallelOptions { MaxDegreeOfParallelism = _maxProcessingThreads },
                i =>
                {
                    // Blocks until the shared semaphore has a free slot.
                    semaphore.WaitOne();
                    try
                    {
                    var baseGrain = kdGrains[i];

                    var grainRegions = kdTree.FindAssociatedGrains(baseGrain);

                    // Rectangle is a struct, so Inflate changes only this copy. For example, a
                    // region (10,20,5,4) becomes (9,19,7,6), which leaves a one-pixel ring where
                    // the neighbours just outside the grain can be read.
                    var encompassingRectangle = baseGrain.Region;
                    encompassingRectangle.Inflate(1, 1);

                    candidateRegionBag[i] = this.CreateAssociationMetadata(
                        particlePerimeter,
                        propertyCalculator,
                        baseGrain.DominantPoint,
                        backgroundDominantPoint,
                        encompassingRectangle,
                        grainRegions.Select(c => c.DominantPoint).ToList());
                    }
                    finally
                    {
                        // Released even when CreateAssociationMetadata throws.
                        semaphore.Release();
                    }
                });

            return candidateRegionBag;
        }


        /// <summary>
        /// Mutates testRegion by replacing its Associations and returns the same object. Pixel
        /// values in the label image act as keys back into grainMapping, and perimeter contacts are
        /// counted per neighbour before being converted to microns.
        /// </summary>
        public DominantPoint CreateAssociationMetadata(
            ISet<Point> particlePerimeter,
            IPropertyCalculator propertyCalculator,
            DominantPoint testRegion,
            DominantPoint backgroundDominantPoint,
            Rectangle encompassingRectangle,
            IList<DominantPoint> candidateRegions)
        {
            // Id 0 stands for any pixel that no region paints, because the label image starts out
            // all zero.
            var grainMapping = new Dictionary<long, DominantPoint>
                                   {
                                       { 0, backgroundDominantPoint }
                                   };

            // Holds, for each neighbour, the number of test-region perimeter points that touch it.
            var perimeterDictionary = new Dictionary<DominantPoint, int>();

            var newBounds = encompassingRectangle;
            // The label image's own frame, used to clip candidate masks that reach past it.
            var testImageBounds = new Rectangle(new Point(0, 0), encompassingRectangle.Size);
            // The test grain is painted 255 and each candidate gets 1 less (254, 253, ...). Ids
            // stay distinct from 0 for up to 254 candidates; beyond that ids reach 0 and overwrite
            // the background entry, then go negative and cannot be stored in a byte image.
            long id = 255;
            using (var newImage = new Image<Gray, byte>(new byte[newBounds.Height, newBounds.Width, 1]))
            {
                newImage.ROI = new Rectangle(new Point(1, 1), testRegion.RegionBounds.Size);

                using (var maskImage = new Image<Gray, byte>(testRegion.MaskData))
                {
                    var maskArea = testRegion.RegionBounds;
                    var maskRange = new Rectangle(new Point(0, 0), maskArea.Size);
                    // Moves the mask into label-image coordinates. With RegionBounds (10,20,5,4)
                    // and newBounds (9,19,7,6), maskArea becomes (1,1,5,4).
                    maskArea.Offset(-newBounds.Location.X, -newBounds.Location.Y);

                    DrawWithMask(newImage, maskImage, id, maskArea, maskRange);
                }

                // Clears the ROI that DrawWithMask left behind, so that candidate rectangles are
                // taken against the whole image.
                newImage.ROI = Rectangle.Empty;

                foreach (var candidateRegion in candidateRegions)
                {

                    // Decremented before use, so the first candidate is painted 254. A later
                    // candidate overwrites an earlier one wherever their masks overlap.
                    id -= 1;

                    grainMapping[id] = candidateRegion;

                    using (var maskImage = new Image<Gray, byte>(candidateRegion.MaskData))
                    {
                        var maskArea = candidateRegion.RegionBounds;

                        maskArea.Offset(-newBounds.Location.X, -newBounds.Location.Y);
                        // Clips the candidate to the label image in label-image coordinates.
                        var renderRange = Rectangle.Intersect(maskArea, testImageBounds);

                        // This is the same clip expressed in the candidate's own mask coordinates,
                        // so the image ROI and the mask ROI match in size. Example: encompassing
                        // (9,19,7,6) and candidate (14,17,6,5) give an overlap of (14,19,2,3) and
                        // a mask ROI of (0,2,2,3). renderRange is then (5,0,2,3).
                        var overlap = Rectangle.Intersect(encompassingRectangle, candidateRegion.RegionBounds);
                        overlap.Offset(
                            -candidateRegion.RegionBounds.Location.X,
                            -candidateRegion.RegionBounds.Location.Y);

                        DrawWithMask(
                            newImage,
                            maskImage,
                            id,
                            renderRange,
                            new Rectangle(overlap.Location, overlap.Size));
                    }
                }

                // GetPerimeterPointAssociation indexes the whole image, so the last candidate's
                // ROI must be cleared first.
                newImage.ROI = Rectangle.Empty;

                // Perimeter points are global coordinates and are translated inside
                // GetPerimeterPointAssociation.
                foreach (var point in testRegion.Perimeter)
                {
                    CheckFourWayPoints(point, particlePerimeter, newBounds, newImage, perimeterDictionary, grainMapping);
                }
            }

            // Each per-neighbour count of perimeter points is turned into a length through the
            // property calculator.
            testRegion.Associations = perimeterDictionary.ToDictionary(kvp => kvp.Key,
                                                                       kvp => propertyCalculator.CalculateLengthInMicrons(kvp.Value).Value);

            return testRegion;
        }

        /// <summary>
        /// A point that touches the same label on two sides adds only 1 for that label. The test
        /// region's own value 255 and the -1 returned outside the bounds have no entry in
        /// grainMapping, so AddAssociation ignores them.
        /// </summary>
        private void CheckFourWayPoints(
            Point point,
            ISet<Point> particlePerimeter,
            Rectangle newBounds,
            Image<Gray, byte> newImage,
            Dictionary<DominantPoint, int> grainAssociations,
            Dictionary<long, DominantPoint> grainMapping)
        {
            var grainIdAssociations = new HashSet<long>();
            foreach (var offset in _pointTesting)
            {
                var testPoint = point;
                testPoint.Offset(offset);

                var associatedGrainId = GetPerimeterPointAssociation(newBounds, newImage, testPoint);

                if (!grainIdAssociations.Contains(associatedGrainId))
                {
                    AddAssociation(particlePerimeter, point, grainAssociations, grainMapping, associatedGrainId);
                    grainIdAssociations.Add(associatedGrainId);
                }
            }
        }

        /// <summary>
        /// Writes colour into image wherever the mask is nonzero, within both ROIs, which must be
        /// the same size. Both ROIs stay set afterwards, so callers reset them.
        /// </summary>
        private static void DrawWithMask(
            Image<Gray, byte> image,
            Image<Gray, byte> mask,
            long colour,
            Rectangle bounds,
            Rectangle maskBounds)
        {
            image.ROI = bounds;
            mask.ROI = maskBounds;

            image.SetValue(colour, mask);
        }

        /// <summary>
        /// Translates a global point into label-image coordinates and returns the label there, or
        /// -1 when the point falls outside bounds.
        /// </summary>
        private int GetPerimeterPointAssociation(
            Rectangle bounds,
            Image<Gray, byte> image,
            Point testPoint)
        {
            if (bounds.Contains(testPoint))
            {
                testPoint.Offset(-bounds.Location.X, -bounds.Location.Y);
                return (int)image[testPoint].Intensity;
            }

            return -1;
        }

        private void AddAssociation(
            ISet<Point> particlePerimeter,
            Point position,
            IDictionary<DominantPoint, int> grainAssociations,
            IDictionary<long, DominantPoint> grainMapping,
            int grainId)
        {
            DominantPoint grainPoint;
            if (!grainMapping.TryGetValue(grainId, out grainPoint))
            {
                return;
            }

            // A neighbour with an empty Id is counted only at points that lie on the particle
            // perimeter, so contact with it inside the particle is not recorded.
            if (grainPoint.Id == Guid.Empty && !particlePerimeter.Contains(position))
            {
                return;
            }

            if (!grainAssociations.ContainsKey(grainPoint))
            {
                grainAssociations.Add(grainPoint, 0);
            }

            grainAssociations[grainPoint]++;
        }

        /// <summary>
        /// Every worker gets its own copy of the fragment mask, because FitSingleGrainToMask sets
        /// the mask's ROI and a shared image would race. Tracking all values lets the finally block
        /// dispose every copy.
        /// </summary>
        public IList<DominantPoint> FitGrainsToMask(IMineralDatabase mineralDatabase, ParticleFragment fragment, IList<IClassifiedGrainPoint> candidatePoints, IPropertyCalculator propertyCalculator, bool retainFixedOrder)
        {
            using (var fragmentMask = new ThreadLocal<Image<Gray, byte>>(() => new Image<Gray, byte>(fragment.MaskData.Mask), true))
            {
                // Each result is tagged with its candidate index and contour index, because a
                // ConcurrentBag gives no order.
                var dominantPoints = new ConcurrentBag<Tuple<int, int, DominantPoint>>();

                try
                {
                    var fragmentBounds = fragment.GlobalBounds;
                    ParallelForLoopExtensions.RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(candidatePoints.Count, cpid =>
                    {
                        var points = FitSingleGrainToMask(
                            mineralDatabase,
                            candidatePoints[cpid],
                            fragmentMask.Value,
                            fragmentBounds,
                            propertyCalculator);

                        points.ForEachWithIndex((mask, i) => dominantPoints.Add(Tuple.Create(cpid, i, mask)));
                    });
                }
                finally
                {
                    fragmentMask.Values.ForEach(im => im.Dispose());
                }

                // With retainFixedOrder, results are sorted by candidate and then by contour.
                // Otherwise they come out in bag order.
                return retainFixedOrder ? dominantPoints.OrderBy(n => n.Item1).ThenBy(n => n.Item2).Select(o => o.Item3).ToList() : dominantPoints.Select(o => o.Item3).ToList();
            }
        }

        /// <summary>
        /// The form the grain builder calls: every classified point, porosity included, is fitted
        /// as its own range; no point is force-assigned and the order is not kept.
        /// </summary>
        public ICollection<IDominantPoint> FitGrainsToMask(IMineralDatabase mineralDatabase, ParticleFragment fragment,
                                                           IReadOnlyList<IClassifiedGrainPoint> candidatePoints, IPropertyCalculator propertyCalculator,
                                                           double backgroundBseThreshold, CompositionalRange porosity,
                                                           Rendario.Applications.WelterenMineral.Report.Query.Common.Densitygcm3 porosityDensity, bool forceAssignAllPoints)
        {
            // The list copy lets the other overload index the candidates, and the results are
            // upcast to the interface.
            return FitGrainsToMask(mineralDatabase, fragment, candidatePoints.ToList(), propertyCalculator, false).Cast<IDominantPoint>().ToList();
        }

        /// <summary>
        /// Works out every region's neighbours (as CalculateGrainRegionMetadata) and groups the
        /// regions by dominant range.
        /// </summary>
        public ClassifiedParticlePoints GenerateNeighbouringAssociationLookup(IPropertyCalculator propertyCalculator, IDominantPoint backgroundDominantPoint,
                                                                              ISet<Point> particlePerimeter, IReadOnlyCollection<IDominantPoint> dominantPoints)
        {
            // The semaphore is created for this call only, with as many slots as the thread cap.
            // The casts need DominantPoint instances; any other IDominantPoint makes them throw
            // InvalidCastException.
            using (var semaphore = new Semaphore(_maxProcessingThreads, _maxProcessingThreads))
            {
                return new ClassifiedParticlePoints(CalculateGrainRegionMetadata(propertyCalculator, (DominantPoint)backgroundDominantPoint, particlePerimeter,
                                                                                 dominantPoints.Cast<DominantPoint>().ToList(), semaphore));
            }
        }

        /// <summary>
        /// Returns one DominantPoint for each outer connected piece of the candidate's mask that
        /// lies inside the fragment. If the two do not overlap, the list is empty.
        /// </summary>
        private static List<DominantPoint> FitSingleGrainToMask(
    IMineralDatabase mineralDatabase,
    IClassifiedGrainPoint candidateClassifiedGrainPoint,
    Image<Gray, byte> fragmentMask,
    Rectangle fragmentBounds,
    IPropertyCalculator propertyCalculator)
        {
            var dominantPoints = new List<DominantPoint>();

            var regionBounds = candidateClassifiedGrainPoint.GlobalRepresentedRegion;

            // Intersect modifies regionBounds in place and leaves it empty when there is no
            // overlap. Example: fragment (100,100,50,50) and region (140,90,20,20) give
            // (140,100,10,10), so the fragment ROI is (40,0,10,10) and the region ROI is
            // (0,10,10,10).
            regionBounds.Intersect(fragmentBounds);

            if (regionBounds.Width > 0 && regionBounds.Height > 0)
            {
                // get the roi bounds for the mask of the region the the fragment are shared over ie the AND bounds
                var fragmentRegionBoundsOffsetInFragment = regionBounds.Location;

                fragmentRegionBoundsOffsetInFragment.Offset(-fragmentBounds.Location.X, -fragmentBounds.Location.Y);

                fragmentMask.ROI = new Rectangle(fragmentRegionBoundsOffsetInFragment, regionBounds.Size);

                var regionBoundsOffsetInRegion = regionBounds.Location;
                regionBoundsOffsetInRegion.Offset(
                    -candidateClassifiedGrainPoint.GlobalRepresentedRegion.Location.X,
                    -candidateClassifiedGrainPoint.GlobalRepresentedRegion.Location.Y);

                using (var regionMaskRaw = GetRegionMask(candidateClassifiedGrainPoint.GlobalRepresentedRegion, candidateClassifiedGrainPoint.RepresentedRegionMask))
                {
                    regionMaskRaw.ROI = new Rectangle(regionBoundsOffsetInRegion, regionBounds.Size);

                    using (var result = fragmentMask.And(regionMaskRaw))
                    {
                        using (var contours = new VectorOfVectorOfPoint())
                        {
                            // Contour points come out relative to the overlap's origin, which is
                            // why the bounds and points are shifted by regionBounds.Location
                            // further down.
                            CvInvoke.FindContours(
                                result,
                                contours,
                                null,
                                RetrType.External,
                                ChainApproxMethod.ChainApproxNone);

                            var contourCount = contours.Size;

                            dominantPoints.Capacity = contourCount;

                            for (var index = 0; index < contourCount; index++)
                            {
                                var vectorOfPoint = contours[index];

                                var boundingBox = CvInvoke.BoundingRectangle(vectorOfPoint);
                                var area = CvInvoke.ContourArea(vectorOfPoint);

                                // With one contour, every set pixel belongs to it. With several,
                                // each one is filled on its own to count its pixels.
                                var pixelCount = contourCount == 1
                                    ? CvInvoke.CountNonZero(result)
                                    : CalculatePixelCount(boundingBox, contours, index);

                                if (pixelCount == 0)
                                {
                                    continue;
                                }

                                // Copy takes just the pixels inside the bounding box as the
                                // region's mask data.
                                result.ROI = boundingBox;

                                using (var finalMask = result.Copy())
                                {
                                    var adjustedBounds = boundingBox;

                                    adjustedBounds.Offset(regionBounds.Location);

                                    // The offset is applied to each struct copy, and the lazy
                                    // sequence runs when ToArray is called below.
                                    var offsetPoints = vectorOfPoint.ToArray().Select(
                                        p =>
                                        {
                                            p.Offset(regionBounds.Location);
                                            return p;
                                        });

                                    var dominantPoint = new DominantPoint(
                                        mineralDatabase,
                                        candidateClassifiedGrainPoint,
                                        adjustedBounds,
                                        offsetPoints.ToArray(),
                                        pixelCount,
                                        area,
                                        propertyCalculator,
                                        finalMask.Data);

                                    dominantPoints.Add(dominantPoint);
                                }
                            }
                        }
                    }
                }
            }

            return dominantPoints;
        }

        /// <summary>
        /// Fills one contour (thickness -1) into an image the size of its bounding box. The
        /// negative offset moves the contour to the image's origin before the pixels are counted.
        /// </summary>
        private static int CalculatePixelCount(Rectangle boundingBox, VectorOfVectorOfPoint contours, int index)
        {
            using (var image = new Image<Gray, byte>(boundingBox.Size))
            {
                CvInvoke.DrawContours(
                    image,
                    contours,
                    index,
                    new MCvScalar(255),
                    -1,
                    LineType.EightConnected,
                    null,
                    int.MaxValue,
                    new Point(-boundingBox.X, -boundingBox.Y));
                return CvInvoke.CountNonZero(image);
            }
        }

        /// <summary>
        /// A null mask means the whole rectangle is represented, so a solid 255 image of that size
        /// is returned.
        /// </summary>
        private static Image<Gray, byte> GetRegionMask(Rectangle region, byte[,,] mask)
        {
            if (mask != null)
            {
                return new Image<Gray, byte>(mask);
            }

            return new Image<Gray, byte>(
                region.Size.Width,
                region.Size.Height,
                new Gray(255));
        }
    }
}
