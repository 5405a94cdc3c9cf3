/*
 * Splits a particle image into separate particles by removing its darkest pixels, labelling what
 * remains and growing the labels back. Deagglomerate inverts the BSE image so the darkest particle
 * pixels get the highest values. Submerge then removes the highest levels (fewer than
 * tDeaggPercent percent of particle pixels) and labels the surviving connected regions. When that
 * yields no split, the masked image can go to EDeagg instead. Subside refills the removed pixels
 * level by level, leaving zero lines where two labels meet. CookieCutting then labels the
 * connected non-zero regions, and ProcessingParticleCreator turns each one into a child particle.
 * The sorted pixel array and cumulative histogram from ImageValue2Array are shared by Submerge and
 * Subside.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace ImageProcessing
{
    /// <summary>
    /// The base-class thresholds and minimum size are read here only to build the EDeagg fallback;
    /// CookieCutting writes the base maskResultImage.
    /// </summary>
    public class TDeagg : DeaggBase
    {
        public TDeagg(Image<Gray, byte> tileBseImage, short upperBackgroundThreshold, short lowerBackgroundThreshold, int minimumParticleSizePixels) : base(tileBseImage, upperBackgroundThreshold, lowerBackgroundThreshold, minimumParticleSizePixels)
        {
        }
        /// <summary>
        /// Holds a pixel position plus a mutable value. In the sorted array, Value starts as the
        /// inverted grey level; Subside overwrites it with 0, -1 or a neighbour label while it
        /// works.
        /// </summary>
        public class Helper_Pixel
        {
            public int X { get; }
            public int Y { get; }
            public int Value { get; private set; }

            public Helper_Pixel(int X, int Y, int Value)
            {
                this.X = X;
                this.Y = Y;
                this.Value = Value;
            }

            public void SetValue(int newValue)
            {
                this.Value = newValue;
            }
        }
        /// <summary>
        /// The order of steps matters. CalculateThreshold and ImageValue2Array must read invtImage
        /// before Submerge rewrites it into labels, and sorted and cumHist must stay intact until
        /// Subside. The input particle's offsets are applied when the children are created.
        /// </summary>
        public override IList<ProcessingParticle> Deagglomerate(ProcessingParticle inputImage, int eDeaggAmount, int tDeaggPercent
            , System.Threading.CancellationToken cancellationToken = default, bool produceTestingResults = false)
        {
            var originalBseImg = inputImage.BseData;
            // Inverting gives the darkest particle pixels the highest values, while background
            // stays 0.
            var invtImage = CreateInvertedImage(originalBseImg);
            int endThresh = CalculateThreshold(invtImage, tDeaggPercent);

            int[] cumHist = new int[256];
            // Pixels with inverted value 0 or 1 are left out, so sorted covers levels 2 to 255 in
            // ascending order and cumHist[v] is the end index of level v.
            Helper_Pixel[] sorted = ImageValue2Array(invtImage, 2, cumHist);
            // Rewrites invtImage into a label image and reports whether it holds more than one
            // separate region.
            bool hasEDeaggPerformed = Submerge(invtImage, endThresh, sorted, cumHist);
            // Int copy of the label image; Subside writes labels into it and CookieCutting reads
            // it.
            var submergeResultImage = invtImage.Copy().Mat.ToImage<Gray, int>(false);
            if (!hasEDeaggPerformed && eDeaggAmount > 0)
            {
                //take only background and particles used for e-deag
                var particleMask = invtImage.Copy().ThresholdBinary(new Gray(1), new Gray(255));
                var maskedData = particleMask.Data;
                // The threshold above keeps labels greater than 1 as 255. FillHoles then turns
                // background enclosed by those pixels into foreground, so EDeagg sees the original
                // BSE image inside the filled mask.
                FillHoles(maskedData, particleMask, particleMask.Width, particleMask.Height, 255, 0);
                var particleMaskedImage = originalBseImg.Copy(particleMask);
                var eDeaggDeagg = new EDeagg(particleMaskedImage, upperBackgroundThreshold, lowerBackgroundThreshold, minimumParticleSizePixel);
                var particleToDeagg = new ProcessingParticle(particleMaskedImage, null, null, Rectangle.Empty, 0, 0);
                // EDeagg runs on a new particle with no mask and zero offsets. Only its result
                // image and its particle count are used here, and it counts as a split only if it
                // returns more than one particle.
                var eDeaggResult = eDeaggDeagg.Deagglomerate(particleToDeagg, eDeaggAmount, tDeaggPercent);
                submergeResultImage = eDeaggDeagg.GetResultImage();
                hasEDeaggPerformed = eDeaggResult.Count > 1;
            }
            // Subside runs whenever either stage found a split. With no split and eDeaggAmount <=
            // 0, the original BSE image is cut instead, so each connected non-zero region of the
            // input becomes one particle. With no split after EDeagg, EDeagg's result image is cut
            // unchanged.
            if (hasEDeaggPerformed)
            {
                Subside(submergeResultImage, endThresh, sorted, cumHist);
            }
            else if (eDeaggAmount <= 0)
            {
                submergeResultImage = originalBseImg.Mat.ToImage<Gray, int>(false);
            }
            int totalParticlesFound;
            var idMarkers = CookieCutting(submergeResultImage, out totalParticlesFound);
            return ProcessingParticleCreator.CreateParticlesFromLabelDictionary(inputImage, idMarkers);
        }

        /// <summary>
        /// Floods the 4-connected background from every border pixel with the marker 127. It then
        /// maps marked pixels to background and all others to foreground, so background that the
        /// border cannot reach (a hole) becomes foreground. The image is changed in place.
        /// </summary>
        public void FillHoles(byte[,,] imgData, Image<Gray, byte> img, int width, int height, int foreground, int background)
        {
            Rectangle ret = new Rectangle();
            for (int r = 0; r < height; r++) // Side wall
            {
                if (imgData[r, 0, 0] == background)
                {
                    CvInvoke.FloodFill(img, null, new Point(0, r), new MCvScalar(127), out ret, new MCvScalar(0), new MCvScalar(0), Connectivity.FourConnected, FloodFillType.Default);
                }

                if (imgData[r, width - 1, 0] == background)
                {
                    CvInvoke.FloodFill(img, null, new Point(width - 1, r), new MCvScalar(127), out ret, new MCvScalar(0), new MCvScalar(0), Connectivity.FourConnected, FloodFillType.Default);
                }
            }

            for (int c = 0; c < width; c++) // Bottom and top
            {
                if (imgData[0, c, 0] == background)
                {
                    CvInvoke.FloodFill(img, null, new Point(c, 0), new MCvScalar(127), out ret, new MCvScalar(0), new MCvScalar(0), Connectivity.FourConnected, FloodFillType.Default);
                }

                if (imgData[height - 1, c, 0] == background)
                {
                    CvInvoke.FloodFill(img, null, new Point(c, height - 1), new MCvScalar(127), out ret, new MCvScalar(0), new MCvScalar(0), Connectivity.FourConnected, FloodFillType.Default);
                }
            }
            imgData = img.Data;
            // Here r runs over columns and c over rows; indexing is still [row, column].
            for (int r = 0; r < width; r++) // Normal pixels
            {
                for (int c = 0; c < height; c++)
                {
                    if (imgData[c, r, 0] == 127)
                    {
                        imgData[c, r, 0] = (byte)background;
                    }
                    else
                    {
                        imgData[c, r, 0] = (byte)foreground;
                    }

                }
            }
        }

        /// <summary>
        /// Grows labels back into the pixels Submerge removed, one inverted level at a time from
        /// endThresh upward, so brighter removed pixels are claimed before darker ones. It reorders
        /// entries inside each level's range of sorted and overwrites their Value, so sorted no
        /// longer holds grey levels afterwards.
        /// </summary>
        private void Subside(Image<Gray, int> submergeResultImage,int endThresh, Helper_Pixel[] sorted, int[] cumHist)
        {
            // New labels start above the largest label already in the image.
            int newValue = FindMaxValueInImg(submergeResultImage);
            for (int grayLvl = endThresh; grayLvl < 256; grayLvl++)
            {                
                // Level grayLvl occupies sorted[cumHist[grayLvl-1]] up to, but not including,
                // cumHist[grayLvl]; an empty level is skipped.
                int posStart = cumHist[grayLvl - 1];
                int posEnd = cumHist[grayLvl];
                if (posEnd != posStart)
                {
                    Helper_Pixel[] toBeProcessed = new Helper_Pixel[posEnd - posStart];

                    int howManyWasProcessed = 1;
                    int maskedCount = 0;
                    // Each pass labels pending pixels that touch exactly one label. Pixels
                    // touching two different labels are dropped and stay 0, which is what
                    // separates particles. Pixels touching no label stay pending for the next
                    // pass.
                    while (howManyWasProcessed > 0)
                    {
                        howManyWasProcessed = 0;
                        for (int k = posStart; k < posEnd; k++)
                        {
                            var currentPoint = sorted[k];                            
                            int nearbyLabel = FindNearbyNeighborParticles(currentPoint.X, currentPoint.Y, submergeResultImage.Data, submergeResultImage.Width, submergeResultImage.Height);
                            // Value records the outcome of this scan: 0 for no labelled neighbour,
                            // -1 for conflicting labels, otherwise the single label.
                            if (nearbyLabel == 0)
                            {
                                sorted[k].SetValue(0);
                                toBeProcessed[howManyWasProcessed] = sorted[k];
                                howManyWasProcessed++;
                            }
                            else
                            {
                                sorted[k].SetValue(nearbyLabel);
                            }
                        }

                        for (int k = posStart; k < posEnd; k++)
                        {
                            var currentPoint = sorted[k];
                            if (currentPoint.Value > 0)
                            {
                                // The neighbourhood is checked again because earlier writes in
                                // this loop may have put a second label next to this pixel; such a
                                // conflict writes 0.
                                int nearbyLabel = FindNearbyNeighborParticles(currentPoint.X, currentPoint.Y, submergeResultImage.Data, submergeResultImage.Width, submergeResultImage.Height);
                                if (nearbyLabel == -1)
                                {
                                    nearbyLabel = 0;
                                }
                                submergeResultImage.Data[currentPoint.Y, currentPoint.X, 0] = nearbyLabel;
                            }                            
                        }

                        // Pending pixels are moved to the front of the level range, and the range
                        // shrinks to them.
                        for (int k = 0; k < howManyWasProcessed; k++)
                        {
                            sorted[k + posStart] = toBeProcessed[k];
                        }
                        posEnd = posStart + howManyWasProcessed;
                        howManyWasProcessed = 0;
                        for (int k = posStart; k < posEnd; k++)
                        {
                            var currentPoint = sorted[k];
                            if (submergeResultImage.Data[currentPoint.Y,currentPoint.X,0] == 0)
                            {
                                toBeProcessed[howManyWasProcessed] = currentPoint;
                                howManyWasProcessed++;
                            }
                        }
                        // No pending pixel has been resolved since the last pass, so the rest
                        // cannot be reached from an existing label at this level. The last pending
                        // pixel therefore becomes a new seed, and later passes grow it. Each pass
                        // either shrinks the pending set or seeds one pixel, so the loop ends.
                        if (howManyWasProcessed > 0 && howManyWasProcessed == maskedCount)
                        {
                            newValue++;
                            // Labels cycle through 2 to 254, so 254 is followed by 2 and the
                            // values 0 and 1 keep their meaning.
                            if (newValue == 255)
                            {
                                newValue = 2;
                            }
                            howManyWasProcessed--;
                            var currentPoint = toBeProcessed[howManyWasProcessed];
                            submergeResultImage.Data[currentPoint.Y, currentPoint.X, 0] = newValue;
                        }
                        maskedCount = howManyWasProcessed;
                        for (int k = 0; k < howManyWasProcessed; k++)
                        {
                            sorted[k + posStart] = toBeProcessed[k];
                        }
                        posEnd = posStart + howManyWasProcessed;
                    }
                }
            }            
        }
        /// <summary>
        /// ConnectedComponents treats every non-zero pixel as foreground after the conversion to
        /// bytes. The label values themselves are therefore ignored, and particles are split only
        /// where zero pixels separate them. The component image is stored in maskResultImage and
        /// grouped into point lists; totalParticlesFound excludes background label 0.
        /// </summary>
        private Dictionary<int, List<Point>> CookieCutting(Image<Gray, int> finalImage, out int totalParticlesFound)
        {
            Mat outputMat = new Mat();
            var totalParticles = CvInvoke.ConnectedComponents(finalImage.Mat.ToImage<Gray, byte>(false), outputMat, LineType.EightConnected, DepthType.Cv32S);
            maskResultImage = outputMat.ToImage<Gray, int>(false);
            var markersListDict = GeneratePixelValuePointsLookUp(maskResultImage, maskResultImage.Width, maskResultImage.Height);
            totalParticlesFound = totalParticles - 1;
            return markersListDict;
        }

        /// <summary>
        /// Groups pixel coordinates by positive label in raster order; label 0 is skipped.
        /// </summary>
        private Dictionary<int, List<Point>> GeneratePixelValuePointsLookUp(Image<Gray, int> image, int imageWidth, int imageHeight)
        {
            var valueLookUpList = new Dictionary<int, List<Point>>();
            for (int row = 0; row < imageHeight; row++)
            {
                for (int column = 0; column < imageWidth; column++)
                {
                    int oldLabel = image.Data[row, column, 0];
                    if (oldLabel > 0)
                    {
                        if (!valueLookUpList.ContainsKey(oldLabel))
                        {
                            valueLookUpList.Add(oldLabel, new List<Point> { new Point(column, row) });
                        }
                        else
                        {
                            valueLookUpList[oldLabel].Add(new Point(column, row));
                        }
                    }
                }
            }
            return valueLookUpList;
        }

        /// <summary>
        /// Scans the in-bounds 8-neighbours. It returns 0 if all are 0, the shared label if every
        /// non-zero neighbour agrees, and -1 as soon as two different labels appear. For example,
        /// neighbours {0, 5, 5} give 5 and {5, 7} give -1.
        /// </summary>
        private int FindNearbyNeighborParticles(int xStartPos, int yStartPos, int[,,] submergedLabeledData, int width, int height)
        {
            int nearbyValue = 0;
            for (int d = Math.Max(0, xStartPos - 1); d < Math.Min(xStartPos + 2, width); d++)
            {
                for (int e = Math.Max(0, yStartPos - 1); e < Math.Min(yStartPos + 2, height); e++)
                {
                    if (d != xStartPos || e != yStartPos) // Don't check center
                    {
                        int neighbourLabel = submergedLabeledData[e, d, 0];
                        if (neighbourLabel != 0)
                        {
                            if ((nearbyValue != 0) && (nearbyValue != neighbourLabel))
                            {
                                return -1;
                            }
                            nearbyValue = neighbourLabel;
                        }
                    }
                }
            }

            return nearbyValue;
        }

        private int FindMaxValueInImg(Image<Gray, int> img)
        {
            double minVal = 0;
            double maxVal = 0;
            var minLoc = Point.Empty;
            var maxLoc = Point.Empty;
            CvInvoke.MinMaxLoc(img, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
            return Convert.ToInt32(maxVal);
        }

        /// <summary>
        /// Works on invtImage in place. Every non-zero pixel first becomes 1. Pixels at or above
        /// endThresh are then visited from the highest level down: each is set to 0 if any
        /// 8-neighbour is non-zero, or given a new label if all its neighbours are already 0. The
        /// remaining regions of 1 are then flood-labelled, starting from the highest level below
        /// endThresh.
        /// </summary>
        private bool Submerge(Image<Gray, byte> invtImage, int endThresh, Helper_Pixel[] sortedPixels, int[] cumHist)
        {
            int untouchableCounts = 0;
            int maxNumOfPixelWithMaxValue = cumHist[cumHist.Length - 1];
            // Index of the first sorted pixel whose level is at least endThresh; this requires
            // endThresh >= 1.
            int maxNumOfPixleWithLowValue = cumHist[endThresh - 1];
            int rootParticleValue = 1;
            int maskPixelCount = RangeThreshold(invtImage, 1, 255, rootParticleValue);
            var invtImageData = invtImage.Data;
            int greyScaleValue = rootParticleValue;
            for (int pos = maxNumOfPixelWithMaxValue - 1; pos >= maxNumOfPixleWithLowValue; pos--)
            {
                if (ChangeTouchingValue(invtImage, invtImageData, sortedPixels[pos].X, sortedPixels[pos].Y, 0))
                {
                    untouchableCounts++;
                }
                else
                {
                    greyScaleValue++;
                    if (greyScaleValue == 255)
                    {
                        greyScaleValue = rootParticleValue + 1;
                    }
                    invtImageData[sortedPixels[pos].Y, sortedPixels[pos].X, 0] = (byte)greyScaleValue;
                }
            }

            // This counts pixels with inverted value 1, which sorted leaves out. Adding the pixels
            // below endThresh gives howMuchIsNew, the number of pixels still at 1, so the loop
            // stops once all of them are flooded.
            int maxIndexBeforeAssignment = maskPixelCount - cumHist[cumHist.Length - 1];
            int pos2 = maxNumOfPixleWithLowValue;
            int howMuchIsNew = pos2 + maxIndexBeforeAssignment;
            int hm = 0;
            for (int k2 = pos2 - 1; k2 >= 0 && hm < howMuchIsNew; k2--)
            {
                // Only pixels still holding 1 start a flood; pixels reached by an earlier flood
                // already carry a label and are skipped.
                if (invtImageData[sortedPixels[k2].Y, sortedPixels[k2].X, 0] == rootParticleValue)
                {
                    greyScaleValue++;
                    if (greyScaleValue == 255)
                    {
                        greyScaleValue = rootParticleValue + 1;
                    }
                    hm += Flood(invtImage, invtImageData, (byte)greyScaleValue, sortedPixels[k2].X, sortedPixels[k2].Y, false);
                }
            }

            // The result is true when more than one 8-connected region is left.
            int labelCount = LabelImage(invtImage);
            return labelCount > 1;
        }

        private int LabelImage(Image<Gray, byte> img)
        {
            Mat outputMat = new Mat();
            var totalParticles = CvInvoke.ConnectedComponents(img, outputMat, LineType.EightConnected, DepthType.Cv32S);
            return totalParticles - 1;
        }

        /// <summary>
        /// Breadth-first fill of the 8-connected region (4-connected when crossChecking) whose
        /// pixels equal the start pixel's value. It writes newLevel and returns the number of
        /// pixels filled; a start pixel of 0 returns 0. newLevel must differ from the start value,
        /// or filled pixels would be queued again.
        /// </summary>
        private int Flood(Image<Gray, byte> img, byte[,,] invtImgData, byte newLevel, int x, int y, bool crossChecking)
        {
            int neighborLevel = invtImgData[y, x, 0];
            if (neighborLevel == 0)
            {
                return 0;
            }
            Helper_Pixel start = new Helper_Pixel(x, y, neighborLevel);
            Queue<Helper_Pixel> q = new Queue<Helper_Pixel>();
            q.Enqueue(start);
            Helper_Pixel[] neighbors = new Helper_Pixel[9];
            int relevants = 0;
            while (q.Count != 0)
            {
                Helper_Pixel item = q.Dequeue();
                int value = item.Value;
                if (value != 0 && value == neighborLevel)
                {
                    invtImgData[item.Y, item.X, 0] = newLevel;
                    relevants++;
                    int nonZero = GetNeighbourPixels(invtImgData, item.X, item.Y, img.Width, img.Height, neighbors, crossChecking);
                    // Index 0 of neighbors holds the centre pixel, so neighbours are read from 1
                    // up to the returned count; the queue check stops a pixel from being queued
                    // twice.
                    for (int t = 1; t <= nonZero; t++)
                    {
                        if (neighbors[t].Value == neighborLevel && !IsPixelContainedInQueue(q, neighbors[t]))
                        {
                            q.Enqueue(neighbors[t]);
                        }
                    }
                }
            }
            return relevants;
        }

        private bool IsPixelContainedInQueue(Queue<Helper_Pixel> queueOfPoints, Helper_Pixel neighborPixel)
        {
            foreach (var p in queueOfPoints)
            {
                if (p.X == neighborPixel.X && p.Y == neighborPixel.Y)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts the centre pixel in pixels[0] and its in-bounds neighbours, zero or not, in
        /// pixels[1..n], then returns n; pixels needs room for 9. For the corner (0,0) with
        /// crossChecking false, n is 3: right, down and down-right.
        /// </summary>
        public static int GetNeighbourPixels(byte[,,] imgData, int c, int r, int width, int height, Helper_Pixel[] pixels, bool crossChecking)
        {
            int quantity = 0;
            pixels[quantity] = new Helper_Pixel(c, r, imgData[r, c, 0]);
            if (c + 1 < width)
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c + 1, r, imgData[r, c + 1, 0]);
            }

            if (!crossChecking && ((c + 1 < width) && (r - 1 >= 0)))
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c + 1, r - 1, imgData[r - 1, c + 1, 0]);
            }

            if (r - 1 >= 0)
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c, r - 1, imgData[r - 1, c, 0]);
            }

            if (!crossChecking && ((c - 1 >= 0) && (r - 1 >= 0)))
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c - 1, r - 1, imgData[r - 1, c - 1, 0]);
            }

            if (c - 1 >= 0)
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c - 1, r, imgData[r, c - 1, 0]);
            }

            if (!crossChecking && ((c - 1 >= 0) && (r + 1 < height)))
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c - 1, r + 1, imgData[r + 1, c - 1, 0]);
            }

            if (r + 1 < height)
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c, r + 1, imgData[r + 1, c, 0]);
            }

            if (!crossChecking && ((r + 1 < height) && (c + 1 < width)))
            {
                quantity++;
                pixels[quantity] = new Helper_Pixel(c + 1, r + 1, imgData[r + 1, c + 1, 0]);
            }
            return quantity;
        }

        /// <summary>
        /// Submerge uses this to drop a pixel that touches any non-zero 8-neighbour.
        /// </summary>
        private bool ChangeTouchingValue(Image<Gray, byte> img, byte[,,] imgData, int x, int y, byte newValue)
        {
            if (TouchingExist(imgData, img.Width, img.Height, x, y, false))
            {
                imgData[y, x, 0] = newValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if any in-bounds neighbour is non-zero; crossChecking limits the check to
        /// the four edge neighbours.
        /// </summary>
        private bool TouchingExist(byte[,,] imgData, int width, int height, int c, int r, bool crossChecking)
        {
            if (c + 1 < width && imgData[r, c + 1, 0] > 0)
            {
                return true;
            }

            if (!crossChecking && ((c + 1 < width) && (r - 1 >= 0)) && imgData[r - 1, c + 1, 0] > 0)
            {
                return true;
            }

            if (r - 1 >= 0 && imgData[r - 1, c, 0] > 0)
            {
                return true;
            }

            if (!crossChecking && ((c - 1 >= 0) && (r - 1 >= 0)) && imgData[r - 1, c - 1, 0] > 0)
            {
                return true;
            }

            if (c - 1 >= 0 && imgData[r, c - 1, 0] > 0)
            {
                return true;
            }

            if (!crossChecking && ((c - 1 >= 0) && (r + 1 < height)) && imgData[r + 1, c - 1, 0] > 0)
            {
                return true;
            }

            if (r + 1 < height && imgData[r + 1, c, 0] > 0)
            {
                return true;
            }

            if (!crossChecking && ((r + 1 < height) && (c + 1 < width)) && imgData[r + 1, c + 1, 0] > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets every pixel with a value from startValue to endValue inclusive to newValue, in
        /// place, and returns how many were set.
        /// </summary>
        private int RangeThreshold(Image<Gray,byte> img, int startValue, int endValue, int newValue)
        {
            byte[,,] imgData = img.Data;
            int count = 0;
            byte newValueToByte = (byte)(newValue);
            for (int r = 0; r < img.Height; r++)
            {
                for (int c = 0; c < img.Width; c++)
                {
                    int value = imgData[r, c, 0];
                    if (value >= startValue && value <= endValue)
                    {
                        imgData[r, c, 0] = newValueToByte;
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Counting sort of the pixels at or above thresholdLimit into ascending order of value.
        /// cumHist receives the cumulative counts, so pixels of value v land at indices
        /// cumHist[v-1] to cumHist[v]-1. For example, three pixels of 2 and two of 3 give
        /// cumHist[2]=3 and cumHist[3]=5.
        /// </summary>
        public Helper_Pixel[] ImageValue2Array(Image<Gray, byte> img, int thresholdLimit, int[] cumHist)
        {
            int[] hist = CreateHistogram(img);
            for (int i = 0; i < thresholdLimit; i++)
            {
                hist[i] = 0;
            }

            int[] cumulativeHist = new int[hist.Length];
            cumulativeHist[0] = hist[0];
            for (int i = 1; i < hist.Length; i++)
            {
                cumulativeHist[i] = cumulativeHist[i - 1] + hist[i];
            }

            for (int i = 0; i < cumulativeHist.Length; i++)
            {
                cumHist[i] = cumulativeHist[i];
            }

            Helper_Pixel[] sortedPixelValues = new Helper_Pixel[cumulativeHist[cumulativeHist.Length - 1]];
            var imgData = img.Data;
            for (int r = 0; r < img.Height; r++)
            {
                for (int c = 0; c < img.Width; c++)
                {
                    int value = imgData[r, c, 0];
                    if (value >= thresholdLimit)
                    {
                        // Filling each bin from its end reverses scan order inside a level. After
                        // the loop, cumulativeHist holds each bin's start, while cumHist keeps the
                        // ends.
                        int pos = --cumulativeHist[value];
                        sortedPixelValues[pos] = new Helper_Pixel(c, r, value);
                    }
                }
            }
            return sortedPixelValues;
        }

        /// <summary>
        /// Returns the smallest level i at which fewer than endPercent percent of the non-zero
        /// pixels have value i or more. With 1000 non-zero pixels and endPercent 20, that is the
        /// first level with fewer than 200 pixels at or above it. It returns 256 if no level
        /// qualifies, as with endPercent 0.
        /// </summary>
        private int CalculateThreshold(Image<Gray, byte> invtImage, int endPercent)
        {
            int[] hist = CreateHistogram(invtImage);
            int[] cumulativeHist = new int[hist.Length];
            // Background is excluded, so the percentages are of particle pixels only.
            hist[0] = 0;
            cumulativeHist[hist.Length - 1] = hist[hist.Length - 1];
            for (int i = hist.Length - 2; i >= 0; i--)
            {
                cumulativeHist[i] = cumulativeHist[i + 1] + hist[i];
            }

            double multiplier = 100.0 / cumulativeHist[0];
            double[] pixelPercentage = new double[hist.Length];
            for (int i = 0; i < hist.Length; i++)
            {
                pixelPercentage[i] = cumulativeHist[i] * multiplier;
            }
            int new_white = 0;
            while (new_white < hist.Length && pixelPercentage[new_white] >= endPercent)
            {
                new_white++;
            }
            return new_white;
        }

        private int[] CreateHistogram(Image<Gray, byte> image)
        {
            int[] histogramCount = new int[256];
            byte[,,] imgData = image.Data;
            for (int c = 0; c < image.Width; c++)
            {
                for (int r = 0; r < image.Height; r++)
                {
                    byte value = imgData[r, c, 0];
                    histogramCount[value]++;
                }
            }
            return histogramCount;
        }

        /// <summary>
        /// Maps every non-zero pixel p to max - p + 1 and leaves 0 as 0. With max 200, a pixel of
        /// 200 becomes 1 and a pixel of 1 becomes 200. Rows and columns run in parallel; each
        /// iteration reads the input and writes one pixel of the copy.
        /// </summary>
        private Image<Gray, byte> CreateInvertedImage(Image<Gray, byte> inputImage)
        {
            double minVal = 0;
            double maxVal = 0;
            Point minLoc = Point.Empty;
            Point maxLoc = Point.Empty;
            CvInvoke.MinMaxLoc(inputImage, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
            int imageWidth = inputImage.Width;
            int imageHeight = inputImage.Height;
            byte[,,] imgData = inputImage.Data;
            Image<Gray, byte> invtImg = inputImage.Copy();
            var invtImgData = invtImg.Data;
            Parallel.For(0, imageHeight, row =>
            {
                Parallel.For(0, imageWidth, column =>
              {
                  var pixelData = imgData[row, column, 0];                  
                  if (pixelData != 0)
                  {
                      invtImgData[row, column, 0] = (byte)((maxVal - pixelData) + 1);
                  }
              });
            });

            return invtImg;
        }
    }
}
