/*
 * Splits a parent particle into one child particle per entry of a label-to-pixel dictionary. For
 * each pixel list it finds the bounding box and paints those pixels into a box-sized binary mask.
 * It copies the masked part of the parent's BSE image through that mask, then shifts the box by
 * the parent's offsets so the child is placed in tile-image coordinates.
 */
using ClassifiedResult.Interface.DataSource;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ImageProcessing
{
    public static class ProcessingParticleCreator
    {
        /// <summary>
        /// Only each dictionary value is used; the keys are ignored. The points are in the parent's
        /// BSE pixel coordinates, and an empty point list makes the Min calls in GetBoundingBox
        /// throw.
        /// </summary>
        public static List<ProcessingParticle> CreateParticlesFromLabelDictionary(ProcessingParticle parentParticle, Dictionary<int, List<Point>> markersDictionary)
        {
            var createdParticles = new List<ProcessingParticle>();
            foreach (var key in markersDictionary)
            {
                List<Point> bodyPixels = key.Value;
                Rectangle boundingBox = GetBoundingBox(bodyPixels);
                // Shifts points into box-local coordinates so they can index bodyData. For
                // example, with a box starting at (3,5), the point (3,5) becomes (0,0).
                var adjustedBodyPixels = AdjustPointsByOffset(bodyPixels, -boundingBox.Left, -boundingBox.Top);
                using (var bodyData = new Image<Gray, byte>(boundingBox.Width, boundingBox.Height))
                {
                    var bodyArray = bodyData.Data;                    
                    foreach (var p in adjustedBodyPixels)
                    {
                        bodyArray[p.Y, p.X, 0] = 255;
                    }
                    
                    // BseData belongs to the parent and is reused for every label. The ROI limits
                    // the copy to this box and is reset straight after, so the next label starts
                    // from the whole image.
                    parentParticle.BseData.ROI = boundingBox;
                    // Only pixels under this label's mask are taken from the box, so other labels'
                    // pixels inside the same box are not copied.
                    var trimmedBse = parentParticle.BseData.Copy(bodyData);
                    parentParticle.BseData.ROI = Rectangle.Empty;                    
                    // Box positions are relative to the parent's image; adding the parent's
                    // offsets makes them relative to the tile image.
                    var newXOffsetFromTileImage = boundingBox.Left + parentParticle.XOffsetFromTileImage;
                    var newYOffsetFromTileImage= boundingBox.Top + parentParticle.YOffsetFromTileImage;
                    var particleBounds = new Rectangle(newXOffsetFromTileImage, newYOffsetFromTileImage, boundingBox.Width, boundingBox.Height);                   
                    var newProcessingParticle = new ProcessingParticle(trimmedBse,bodyData.Copy(),
                        bodyPixels,particleBounds,
                        newXOffsetFromTileImage, newYOffsetFromTileImage);
                    createdParticles.Add(newProcessingParticle);
                }
            }
            return createdParticles;
        }

        private static List<Point> AdjustPointsByOffset(List<Point> points, int xOffset, int yOffset)
        {
            var adjustedPoints = new List<Point>();
            foreach (var p in points)
            {
                adjustedPoints.Add(new Point(p.X + xOffset, p.Y + yOffset));
            }
            return adjustedPoints;
        }

        private static Rectangle GetBoundingBox(List<Point> bodyPixels)
        {
            int xStart = bodyPixels.Min(p => p.X);
            int yStart = bodyPixels.Min(p => p.Y);
            int xEnd = bodyPixels.Max(p => p.X);
            int yEnd = bodyPixels.Max(p => p.Y);
            // Both ends are included: x values from 3 to 6 give a width of 4.
            return new Rectangle(xStart, yStart, xEnd - xStart + 1, yEnd - yStart + 1);
        }
    }
}
