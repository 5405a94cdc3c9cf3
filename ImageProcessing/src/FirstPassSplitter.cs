/*
 * Splits a whole tile into initial particles in one pass. The tile is thresholded to a foreground
 * mask, and connected regions at or below the minimum size are erased from that mask and dropped
 * from the label lookup. The remaining regions' pixel lists go to ProcessingParticleCreator
 * together with a parent particle covering the full tile. No region is split further here.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using ImageProcessing.ParticleProcessing;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ImageProcessing
{
    public class FirstPassSplitter
    {
        private readonly int minimumParticleSizePixel;
        private readonly short upperBackgroundThreshold;
        private readonly short lowerBackgroundThreshold;
        private readonly Image<Gray, byte> tileBseImage;

        public FirstPassSplitter(
            Image<Gray, byte> tileBseImage,
            short upperBackgroundThreshold,
            short lowerBackgroundThreshold,
            int minimumParticleSizePixels)
        {
            this.tileBseImage = tileBseImage;
            this.upperBackgroundThreshold = upperBackgroundThreshold;
            this.lowerBackgroundThreshold = lowerBackgroundThreshold;
            this.minimumParticleSizePixel = minimumParticleSizePixels;
        }

        public List<ProcessingParticle> FirstPassDeagg()
        {
            var thresholdedImage = BinaryThresholding(this.tileBseImage, this.upperBackgroundThreshold);

            var labelsLookUp = FilterAndLabelParticles(thresholdedImage, this.minimumParticleSizePixel);

            // The parent carries the whole tile and the already filtered mask, with no pixel list,
            // an empty rectangle and zero offsets.
            return ProcessingParticleCreator.CreateParticlesFromLabelDictionary(new ProcessingParticle(this.tileBseImage, thresholdedImage, null, Rectangle.Empty, 0, 0), labelsLookUp);
        }

        /// <summary>
        /// Pixels strictly above the threshold become 255 and the rest become 0; with a threshold
        /// of 40, a pixel of 41 is foreground.
        /// </summary>
        private Image<Gray, byte> BinaryThresholding(Image<Gray, byte> baseImage, short backgroundThreshold)
        {
            using (var thresholdedImage = new Mat())
            {
                CvInvoke.Threshold(
                    baseImage,
                    thresholdedImage,
                    backgroundThreshold,
                    255d,
                    ThresholdType.Binary);
                return thresholdedImage.ToImage<Gray, byte>();
            }
        }

        private Dictionary<int, List<Point>> FilterAndLabelParticles(Image<Gray, byte> thresholdedImage, int minimumParticleSizePixel)
        {
            using (var markers = new Mat())
            {
                CvInvoke.ConnectedComponents(thresholdedImage, markers);

                var labeledImg = markers.ToImage<Gray, int>();

                var markersDictionary = GeneratePixelValuePointsLookUp(labeledImg, labeledImg.Width, labeledImg.Height);

                // Regions whose size equals the minimum are dropped too: with a minimum of 5, a
                // 5-pixel region is erased. The keys are copied with ToList so entries can be
                // removed during the loop.
                foreach (var smallParticleLabel in markersDictionary.Keys.Where(k =>
                    markersDictionary[k].Count <= minimumParticleSizePixel).ToList())
                {
                    // Erasing in the caller's image matters, because FirstPassDeagg passes this
                    // same image on as the parent's mask, which then no longer shows the small
                    // regions.
                    markersDictionary[smallParticleLabel].ForEach(p => thresholdedImage.Data[p.Y, p.X, 0] = 0);
                    markersDictionary.Remove(smallParticleLabel);
                }

                // Keys are the component labels as assigned, so after removals they can have gaps.
                return markersDictionary;
            }
        }

        /// <summary>
        /// Groups every positive label's pixels as (column, row) points in row-major scan order;
        /// label 0, the background, is skipped.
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
    }
}
