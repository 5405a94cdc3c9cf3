/*
 * Splits one agglomerated particle into sub-particles by eroding it from the edge toward its core
 * and then regrowing the cores. The parent's image is thresholded and cleared of small regions. A
 * distance transform is inverted so deep interior pixels get low values and edge pixels get high
 * ones, and the highest values are cut away to leave separated cores. The cut pixels are given
 * back ring by ring to the core they touch, and pixels claimed by two cores form dividing lines.
 * Lines that are not darker than their surroundings are filled back in before the final labels are
 * grouped into particles.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using ImageProcessing.ParticleProcessing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace ImageProcessing
{
    public class EDeagg : DeaggBase
    {
        public EDeagg(Image<Gray, byte> tileBseImage, short upperBackgroundThreshold,
            short lowerBackgroundThreshold, int minimumParticleSizePixels) : base(tileBseImage, upperBackgroundThreshold,
                lowerBackgroundThreshold, minimumParticleSizePixels)
        {
        }

        /// <summary>
        /// The stages run in a fixed order because each one consumes the previous output.
        /// filteredImage is the thresholded image changed in place, and later stages reuse it, the
        /// inverted backbone and the parent's grayscale image as references.
        /// </summary>
        public override IList<ProcessingParticle> Deagglomerate(ProcessingParticle parentParticle, int eDeaggAmount,
            int tDeaggPercent, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken),
            bool produceTestingResults = false)
        {
            // The parent's grayscale image feeds the first stage and is used again for brightness
            // ordering in Subside and for the breakage test.
            var tileBseImg = parentParticle.BseData;
            cancellationToken.ThrowIfCancellationRequested();

            // startTimer is reset after each logging call, so the time spent logging is not
            // counted in the next stage's duration. Results are only recorded when
            // produceTestingResults is set.
            var startTimer = DateTime.Now;

            var thresholdedImage = BinaryThresholding(tileBseImg, this.upperBackgroundThreshold);

            if (produceTestingResults)
            {
                this.TestingResults.AddResult("Binary threshold", DateTime.Now - startTimer, thresholdedImage.Mat);
            }
            cancellationToken.ThrowIfCancellationRequested();

            startTimer = DateTime.Now;
            var filteredImage = FilterParticlesSmallerThanMinimumSize(
                thresholdedImage, this.minimumParticleSizePixel);

            if (produceTestingResults)
            {
                this.TestingResults.AddResult("Filtered image", DateTime.Now - startTimer, filteredImage.Mat);
            }
            cancellationToken.ThrowIfCancellationRequested();

            startTimer = DateTime.Now;
            var invertedBackboneImg = CreateInvertedBackBoneImage(filteredImage);

            if (produceTestingResults)
            {
                this.TestingResults.AddResult("Inverted backbone", DateTime.Now - startTimer, invertedBackboneImg.Mat);
            }
            cancellationToken.ThrowIfCancellationRequested();

            startTimer = DateTime.Now;
            var submergedImage = Submerge(invertedBackboneImg, eDeaggAmount);

            if (produceTestingResults)
            {
                this.TestingResults.AddResult("Submerged", DateTime.Now - startTimer, submergedImage.Mat);
            }
            cancellationToken.ThrowIfCancellationRequested();

            startTimer = DateTime.Now;
            // Subside needs filteredImage to find which pixels were cut away, and the inverted
            // backbone to group those pixels into rings.
            var subsidedImage = Subside(submergedImage, filteredImage, tileBseImg, invertedBackboneImg);

            if (produceTestingResults)
            {
                this.TestingResults.AddResult("Subsided", DateTime.Now - startTimer, subsidedImage.Mat);
            }
            cancellationToken.ThrowIfCancellationRequested();

            startTimer = DateTime.Now;
            var spuriousBreakagesFixed = FixSpuriousBreakages(subsidedImage, filteredImage, tileBseImg);

            if (produceTestingResults)
            {
                this.TestingResults.AddResult("Fixed spurious breakages", DateTime.Now - startTimer, spuriousBreakagesFixed.Mat);
            }

            // The out count excludes the background. This call also stores the final label image
            // that GetResultImage returns.
            var pixelValuePointsLookUp = CookieCutting(spuriousBreakagesFixed, out var labelsCount);

            // The lookup maps each final label to its pixels in the parent image's coordinates and
            // is handed off together with the parent.
            return ProcessingParticleCreator.CreateParticlesFromLabelDictionary(parentParticle, pixelValuePointsLookUp);
        }

        /// <summary>
        /// Pixels strictly above backgroundThreshold become 255 and all others become 0; with a
        /// threshold of 40, a pixel of 40 is background and 41 is foreground.
        /// </summary>
        private Image<Gray, byte> BinaryThresholding(Image<Gray, byte> baseImage, short backgroundThreshold)
        {
            using (var thresholdedImage = new Mat())
            {
                CvInvoke.Threshold(
                    baseImage,
                    thresholdedImage,
                    backgroundThreshold,
                    255,
                    ThresholdType.Binary);
                return thresholdedImage.ToImage<Gray, byte>();
            }
        }

        /// <summary>
        /// Groups the pixels of each positive label as (column, row) points, scanning row by row,
        /// so each list is in row-major order. Label 0, the background, is skipped.
        /// </summary>
        private Dictionary<int, List<Point>> GeneratePixelValuePointsLookUp(
            Image<Gray, int> image,
            int imageWidth, int imageHeight)
        {
            Dictionary<int, List<Point>> pixelValuePointsLookUp = new Dictionary<int, List<Point>>();
            for (int row = 0; row < imageHeight; ++row)
            {
                for (int col = 0; col < imageWidth; ++col)
                {
                    int labelValue = image.Data[row, col, 0];

                    if (labelValue > 0)
                    {
                        if (!pixelValuePointsLookUp.ContainsKey(labelValue))
                        {
                            pixelValuePointsLookUp.Add(labelValue, new List<Point> { new Point(col, row) });
                        }
                        else
                        {
                            pixelValuePointsLookUp[labelValue].Add(new Point(col, row));
                        }
                    }
                }
            }

            return pixelValuePointsLookUp;
        }

        /// <summary>
        /// Returns the same image object it was given, with every connected region of at most
        /// minimumParticleSizePixel pixels set to 0, so the caller's thresholded image changes too.
        /// With a minimum of 5, regions of 3 and 5 pixels are erased and a 6-pixel region stays.
        /// Only the image is used afterwards; the label lookup is not returned.
        /// </summary>
        private Image<Gray, byte> FilterParticlesSmallerThanMinimumSize(Image<Gray, byte> thresholdedImage,
            int minimumParticleSizePixel)
        {
            using (var markers = new Mat())
            {
                CvInvoke.ConnectedComponents(thresholdedImage, markers);

                var labeledImg = markers.ToImage<Gray, int>();

                var markersDictionary = GeneratePixelValuePointsLookUp(labeledImg, labeledImg.Width, labeledImg.Height);

                foreach (var smallParticleLabel in markersDictionary.Keys.Where(k =>
                    markersDictionary[k].Count <= minimumParticleSizePixel).ToList())
                {
                    markersDictionary[smallParticleLabel].ForEach(p => thresholdedImage.Data[p.Y, p.X, 0] = 0);
                }

                return thresholdedImage;
            }
        }

        /// <summary>
        /// Relabels the final image from scratch: the int label image is reduced to 8 bits and
        /// passed to ConnectedComponents, which treats every nonzero pixel as foreground. Regions
        /// joined by filled breakages therefore come out as one label. The new labels are stored in
        /// maskResultImage before grouping.
        /// </summary>
        private Dictionary<int, List<Point>> CookieCutting(Image<Gray, int> fixedBreakagesImage,
            out int totalParticlesFound)
        {
            var markers = new Mat();
            int labelsCount = CvInvoke.ConnectedComponents(fixedBreakagesImage.Mat.ToImage<Gray, byte>(), markers);

            maskResultImage = markers.ToImage<Gray, int>();

            Dictionary<int, List<Point>> markersDictionary = GeneratePixelValuePointsLookUp(this.maskResultImage, this.maskResultImage.Width, this.maskResultImage.Height);

            // ConnectedComponents counts the background as label 0, so 4 labels means 3 particles.
            totalParticlesFound = labelsCount - 1;

            return markersDictionary;
        }

        /// <summary>
        /// Finds the filtered foreground pixels that no particle claimed after regrowing, which are
        /// the dividing lines left where a pixel touched two particles. Each line that
        /// IsBreakageSpurious accepts is written back as 255 into the same label image, which is
        /// then returned. CookieCutting sees those pixels as foreground, so the particles on both
        /// sides join.
        /// </summary>
        private Image<Gray, int> FixSpuriousBreakages(Image<Gray, int> subsidedImage, Image<Gray, byte> filteredImage, Image<Gray, byte> baseImage)
        {
            // Binarizes the labels: any pixel above 0 becomes 255 and unlabeled pixels stay 0.
            var bwSubsidedImage = subsidedImage.Mat.ToImage<Gray, byte>()
                                .ThresholdBinary(new Gray(0), new Gray(255));

            // Subtracting the labeled area from the foreground leaves 255 only where a foreground
            // pixel has no label.
            var subX = filteredImage.Sub(bwSubsidedImage);
            var breakageMarkers = new Mat();
            CvInvoke.ConnectedComponents(subX, breakageMarkers);

            var breakageLabeledImg = breakageMarkers.ToImage<Gray, int>();
            var breakagesLookup = GeneratePixelValuePointsLookUp(breakageLabeledImg, breakageMarkers.Width, breakageMarkers.Height);

            // Each connected unclaimed line is judged and filled on its own.
            foreach (var breakagePixels in breakagesLookup)
            {
                if (IsBreakageSpurious
                    (breakagePixels.Value, breakageLabeledImg, baseImage.Data))
                {
                    MergeBreakagesToParticles(subsidedImage, breakagePixels.Value);
                }
            }

            return subsidedImage;
        }

        /// <summary>
        /// Writes 255 rather than a neighbor's label; the value only has to be nonzero, because
        /// CookieCutting relabels the whole image.
        /// </summary>
        private void MergeBreakagesToParticles(Image<Gray, int> subsidedImage, List<Point> breakagePixels)
        {
            var subsidedData = subsidedImage.Data;

            foreach (var p in breakagePixels)
            {
                subsidedData[p.Y, p.X, 0] = 255;
            }
        }

        /// <summary>
        /// Judges whether a dividing line lies on a real dark gap in the grayscale image. The mean
        /// of the line's own pixels is compared with the mean of all nonzero grayscale pixels in a
        /// window around it. If the line is at least as bright as that window mean minus a
        /// tolerance, it returns true and the caller fills the line in.
        /// </summary>
        private bool IsBreakageSpurious(List<Point> pixels, Image<Gray, int> breakageLabeledImg,
            byte[,,] bsePixels)
        {
            var minX = pixels.Min(p => p.X);
            var minY = pixels.Min(p => p.Y);
            var maxX = pixels.Max(p => p.X);
            var maxY = pixels.Max(p => p.Y);

            var neighborRingRadius = 1;
            var maxTolerance = 10;

            // Grows the bounding box by 2 pixels on each side, clamped to the image; a line
            // spanning x 10..14 in a 100-wide image gives x 8..16.
            for (var i = 0; i < 2; i++)
            {
                maxX = Math.Min(maxX + 1, breakageLabeledImg.Width - 1);
                minX = Math.Max(minX - 1, 0);
                maxY = Math.Min(maxY + 1, breakageLabeledImg.Height - 1);
                minY = Math.Max(minY - 1, 0);
            }

            var brightnessSum = 0;
            var neighborBrightnessSum = 0;
            var totalPixelsBorders = 0;
            var totalNeighborPixels = 0;

            // The upper bounds are exclusive, so the window's last column and row are not visited.
            // Grayscale zeros are left out of the window mean, while line pixels are counted
            // whatever their value.
            for (var x = minX; x < maxX; x++)
            {
                for (var y = minY; y < maxY; y++)
                {
                    var p = bsePixels[y, x, 0];

                    if (p != 0)
                    {
                        totalPixelsBorders++;
                        brightnessSum += p;
                    }

                    // List.Contains scans the whole line for each window pixel, so the cost grows
                    // with the line length times the window area.
                    if (pixels.Contains(new Point(x, y)))
                    {
                        totalNeighborPixels++;
                        neighborBrightnessSum += p;
                    }
                }
            }

            var avgBrightness = (double)brightnessSum / totalPixelsBorders;
            var neighborAvgBrightness = (double)neighborBrightnessSum / totalNeighborPixels;

            // The tolerance is at most 10 and shrinks for very short lines; a 4-pixel line gets 3.
            // With a window mean of 120, a line mean of 112 and 30 line pixels, the tolerance is
            // 10 and 112 >= 110, so the line is filled; a line mean of 100 keeps the split.
            var tolerance = Math.Min(maxTolerance, totalNeighborPixels - neighborRingRadius);
            var neighborNotBrightEnough =
                neighborAvgBrightness >= avgBrightness - tolerance;

            return neighborNotBrightEnough;
        }

        /// <summary>
        /// Labels the surviving cores, then collects every pixel that was foreground before
        /// submerging but was cut away. These pixels are grouped by their inverted-backbone value,
        /// so each group is a ring at one distance from the edge. MergeSubmergedPixels then regrows
        /// the rings onto the core labels.
        /// </summary>
        private Image<Gray, int> Subside(
            Image<Gray, byte> submergedImg, 
            Image<Gray, byte> filteredImage,
            Image<Gray, byte> bseImage,
            Image<Gray, byte> invertedBackboneImg)
        {
            using (var submergedLabelledImgMat = new Mat())
            {
                var labelsCount = CvInvoke.ConnectedComponents(submergedImg, submergedLabelledImgMat);
                var submergedLabelledImg = submergedLabelledImgMat.ToImage<Gray, int>();

                var filteredImageData = filteredImage.Data;
                var submergedImageData = submergedLabelledImg.Data;
                var invertedBackboneImgData = invertedBackboneImg.Data;

                var subsidingLookup = new Dictionary<int, List<Point>>();

                var h = filteredImage.Height;
                var w = filteredImage.Width;
                for (var row = 0; row < h; row++)
                {
                    for (var col = 0; col < w; col++)
                    {
                        // if the filtered img has a particle there, but the submerged one doesn't, it means it's the subsiding particle
                        var p = filteredImageData[row, col, 0];
                        if (p != 0 && submergedImageData[row, col, 0] == 0)
                        {
                            // Every foreground pixel has a distance of at least 1, so its inverted
                            // value is at least 1; a zero here would mean the two images disagree.
                            var idx = invertedBackboneImgData[row, col, 0];

                            if (idx == 0)
                            {
                                throw new Exception("shouldn't happen");
                            }

                            if (!subsidingLookup.ContainsKey(idx))
                            {
                                subsidingLookup.Add(idx,
                                    new List<Point> { new Point(col, row) });
                            }
                            else
                            {
                                subsidingLookup[idx].Add(new Point(col, row));
                            }
                        }
                    }
                }

                return MergeSubmergedPixels(subsidingLookup, bseImage.Data, labelsCount, submergedLabelledImg);
            }
        }

        /// <summary>
        /// Regrows the cores on a copy of the core label image. Rings are processed in ascending
        /// inverted value, from the deepest cut pixels outward to the edge, so each ring can attach
        /// to labels written by the ring before it. Within a ring, brighter grayscale pixels are
        /// tried first.
        /// </summary>
        private Image<Gray, int> MergeSubmergedPixels(Dictionary<int, List<Point>> invertedBbIntensityToPointsDict,
            byte[,,] bseData,
            int labelsCount,
            Image<Gray, int> submergedLabeledImage)
        {
            var tilePartitionedImage = submergedLabeledImage.Copy();
            var tilePartitionedImageData = tilePartitionedImage.Data;

            var invertedBbAmplitudesSorted = invertedBbIntensityToPointsDict.Keys.ToList();
            invertedBbAmplitudesSorted.Sort();

            // Core labels run up to labelsCount - 1, because labelsCount includes the background.
            // New labels are made by incrementing this value first, so they never reuse a core
            // label.
            var highestLabelIndex = labelsCount;
            var pointsInCurrentInvertedBbValueRing = new List<Point>();

            var imageWidth = submergedLabeledImage.Width;
            var imageHeight = submergedLabeledImage.Height;
            foreach (var invertedBbRingValue in invertedBbAmplitudesSorted)
            {
                pointsInCurrentInvertedBbValueRing = invertedBbIntensityToPointsDict[invertedBbRingValue]
                    .OrderByDescending(p => bseData[p.Y, p.X, 0]).ToList();

                highestLabelIndex = MergePixelRing(pointsInCurrentInvertedBbValueRing,
                    highestLabelIndex,
                    imageWidth,
                    imageHeight,
                    tilePartitionedImageData);
            }

            return tilePartitionedImage;
        }

        /// <summary>
        /// Assigns one ring's pixels in repeated passes and returns the highest label handed out,
        /// for use by the next ring. A pixel touching exactly one label takes it at once, so later
        /// pixels in the same pass can attach through it. A pixel touching two labels stays 0 as
        /// part of a dividing line, and a pixel touching none waits for the next pass. If a pass
        /// neither assigns nor drops a pixel, one waiting pixel gets a new label, so the list
        /// shrinks on every pass and the loop ends.
        /// </summary>
        private int MergePixelRing(List<Point> ringPixels, int highestLabelIndex, int imageWidth, int imageHeight, int[,,] submergedLabeledData)
        {
            var touchResult = default(ParticleTouchResult);
            int touchingParticleLabel;

            var postponedProcessingPointsStack = new Stack<Point>();

            while (ringPixels.Count > 0)
            {
                foreach (var point in ringPixels)
                {
                    touchResult = FindNearbyNeighborParticles(point, submergedLabeledData, imageWidth,
                        imageHeight, out touchingParticleLabel);

                    switch (touchResult)
                    {
                        case ParticleTouchResult.Touching1Particle:
                            // just merge the pixels in the ring to the nearby particle
                            submergedLabeledData[point.Y, point.X, 0] = touchingParticleLabel;

                            break;
                        case ParticleTouchResult.NotTouchingAnyParticle:
                            // delay pixel assignment to be processed later
                            postponedProcessingPointsStack.Push(point);
                            break;

                        case ParticleTouchResult.TouchingMoreThanOneParticle:
                            // ignore this situation and don't consider this pixel and let some nearby edge of a touching particle consune it
                            // this is important to make sure we don't overly merge particles and in the end are still able to do "cookie cutting" correctly
                            break;
                        default:
                            throw new InvalidOperationException();
                    }
                }

                // Pop takes the pixel pushed last. The stack is then copied in pop order, so each
                // new pass visits the waiting pixels in the reverse of the order they were pushed.
                if (ringPixels.Count == postponedProcessingPointsStack.Count)
                {
                    // shouldn't happen since we've already labeled at least the first pixel of the ring, which should
                    // definitelly touches a previously labeled particle
                    highestLabelIndex += 1;
                    var p = postponedProcessingPointsStack.Pop();
                    submergedLabeledData[p.Y, p.X, 0] = highestLabelIndex;
                }

                // in case there are still points left to be processed, we'll iterate again over the stack of
                // postponed processing pixels

                ringPixels = postponedProcessingPointsStack.ToList();
                postponedProcessingPointsStack.Clear();
            }

            return highestLabelIndex;
        }

        /// <summary>
        /// Outcome of checking a pixel's eight neighbors against the label image.
        /// </summary>
        enum ParticleTouchResult
        {
            Touching1Particle,
            NotTouchingAnyParticle,
            TouchingMoreThanOneParticle
        }

        /// <summary>
        /// Looks at up to 8 neighbors inside the image, skipping the pixel itself; at an image
        /// corner only 3 are checked. It returns as soon as a second distinct nonzero label
        /// appears. touchingParticleLabel holds the single label found, or 0 if no neighbor is
        /// labeled.
        /// </summary>
        private ParticleTouchResult FindNearbyNeighborParticles(Point point, int[,,] submergedLabeledData, int width, int height, out int touchingParticleLabel)
        {
            touchingParticleLabel = 0;

            var x = point.X;
            var y = point.Y;
            for (var i = Math.Max(0, x - 1); i < Math.Min(x + 2, width); i++)
            {
                for (var j = Math.Max(0, y - 1); j < Math.Min(y + 2, height); j++)
                {
                    if (i == x && j == y) continue;
                    var p = submergedLabeledData[j, i, 0];
                    if (p != 0)
                    {
                        // found a pixel touching a labeled particle
                        if (touchingParticleLabel != 0 && touchingParticleLabel != p)
                        {
                            // this pixel touches more than one labeled particle
                            return ParticleTouchResult.TouchingMoreThanOneParticle;
                        }
                        touchingParticleLabel = p;
                    }
                }
            }

            if (touchingParticleLabel != 0)
            {
                // if a colored neighbor was found, then label this point with the
                // label from the neighbor
                return ParticleTouchResult.Touching1Particle;
            }

            return ParticleTouchResult.NotTouchingAnyParticle;
        }

        /// <summary>
        /// Cuts away every pixel whose inverted value exceeds the threshold, leaving the deep cores
        /// of each region. The threshold is the larger of half the maximum and the maximum minus
        /// eDeaggAmount, so at most the outer half of the value range is removed. A maximum of 20
        /// with an amount of 5 gives threshold 15, zeroing values 16..20; an amount of 50 gives
        /// threshold 10.
        /// </summary>
        private Image<Gray, byte> Submerge(Image<Gray, byte> invertedBackboneImg, int eDeaggAmount)
        {
            double minVal = 0, maxVal = 0;
            var minLocation = Point.Empty;
            var maxLocation = Point.Empty;
            CvInvoke.MinMaxLoc(invertedBackboneImg, ref minVal, ref maxVal, ref minLocation, ref maxLocation);

            int w = invertedBackboneImg.Width, h = invertedBackboneImg.Height;

            var submergedImg = invertedBackboneImg.Copy();

            var invertedBackboneImgData = submergedImg.Data;

            var submergeThreshold = Math.Max(maxVal / 2, maxVal - eDeaggAmount);
            // Each iteration writes only its own pixel of the copy, so the nested parallel loops
            // do not write to the same element.
            Parallel.For(0, h, r =>
            {
                Parallel.For(0, w, c =>
                {
                    if (invertedBackboneImgData[r, c, 0] > submergeThreshold)
                    {
                        invertedBackboneImgData[r, c, 0] = 0;
                    }
                });
            });

            return submergedImg;
        }

        /// <summary>
        /// Turns the foreground into an inverted distance map. Each foreground pixel gets its
        /// Euclidean distance to the nearest background pixel, converted to 8 bits, and the
        /// distances are then flipped so the deepest pixels become 1 and edge pixels become the
        /// maximum. With a maximum distance of 6, an edge pixel at distance 1 maps to 6, a center
        /// pixel at 6 maps to 1, and background stays 0.
        /// </summary>
        private Image<Gray, byte> CreateInvertedBackBoneImage(Image<Gray, byte> filteredImage)
        {
            var distTransformImage = new Mat();
            var maskSize = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new Size(3, 3), new Point(1, 1));

            CvInvoke.DistanceTransform(filteredImage, distTransformImage, maskSize,
                DistType.L2, 3, DistLabelType.CComp);

            distTransformImage.ConvertTo(distTransformImage, DepthType.Cv8U, 1, 0);

            Image<Gray, byte> distanceTransformImage = distTransformImage.ToImage<Gray, byte>();

            double minVal = 0, maxVal = 0;
            var minLocation = Point.Empty;
            var maxLocation = Point.Empty;
            CvInvoke.MinMaxLoc(distanceTransformImage, ref minVal, ref maxVal, ref minLocation, ref maxLocation);

            int w = distanceTransformImage.Width, h = distanceTransformImage.Height;

            var distanceTransformImageData = distanceTransformImage.Data;

            var invertedBackboneImg = distanceTransformImage.Copy();

            var invertedBackboneImgData = invertedBackboneImg.Data;

            Parallel.For(0, h, r =>
            {
                Parallel.For(0, w, c =>
                {
                    var intensity = distanceTransformImageData[r, c, 0];
                    if (intensity != 0)
                    {
                        // Adding 1 keeps the deepest pixels at 1 rather than 0, so Subside never
                        // mistakes a foreground pixel for background.
                        invertedBackboneImgData[r, c, 0] = (byte)(maxVal - intensity + 1);
                    }
                });
            });
            return invertedBackboneImg;
        }
    }
}
