/*
 * Bundles one particle's data: a grayscale image, a binary mask, its pixel list, its bounding box
 * and its offset from the tile. Disposal releases both images.
 */
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ImageProcessing
{
    public class ProcessingParticle : IDisposable
    {
        public Emgu.CV.Image<Gray, byte> BseData { get; }

        public Emgu.CV.Image<Gray, byte> Mask { get; }
        public List<Point> Pixels { get; }         

        public Rectangle BoundingRectangle { get; }

        public int XOffsetFromTileImage { get; }
        public int YOffsetFromTileImage { get; }        

        public ProcessingParticle(
            Emgu.CV.Image<Gray, byte> bseData,
            Emgu.CV.Image<Gray, byte> mask,
            List<Point> pixels,
            Rectangle boundingRectangle,
            int xOffset,
            int yOffset)
        {
            BseData = bseData;
            Pixels = pixels;
            XOffsetFromTileImage = xOffset;
            YOffsetFromTileImage = yOffset;
            Mask = mask;
            BoundingRectangle = boundingRectangle;
        }

        /// <summary>
        /// Disposes BseData and Mask together, so both must be non-null here and must not be used
        /// elsewhere afterwards; a particle wrapping a shared image releases that image too.
        /// </summary>
        public void Dispose()
        {
            BseData.Dispose();
            Mask.Dispose();
        }
    }
}
