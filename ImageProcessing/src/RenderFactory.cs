/*
 * Renders a particle collection into a new 32-bit ARGB bitmap for display. The bitmap is cleared
 * to black first. Each particle whose bounds overlap the image draws the foreground pixels of its
 * overlapping fragments in the next ColourTable colour. Optional one-pixel white tile grid lines
 * are drawn last, so they lie on top of the particles.
 */
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using Rendario.Applications.WelterenMineral.Utils;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using ImageProcessing.ParticleCollection;

namespace ImageProcessing
{
    public class RenderFactory
    {
        /// <summary>
        /// Particle and fragment bounds are tested against a rectangle at (0,0) of width by height.
        /// The bitmap therefore shows measurement coordinates starting at the origin.
        /// </summary>
        public static Bitmap RenderParticles(IParticleCollection particleCollection, ITileProvider tileProvider, int width, int height, bool renderTileBoundaries)
        {
            var tileBounds = new Rectangle(0, 0, width, height);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (LockedBitmap lockedBitmap = LockedBitmap.CreateWriteOnly(bitmap))
            {
                lockedBitmap.SetRegion(new Rectangle(0, 0, lockedBitmap.Width, lockedBitmap.Height), Color.Black);
                int colourIndex = 0;
                foreach (var particle in particleCollection.Particles)
                {
                    if (tileBounds.IntersectsWith(particle.Bounds()))
                    {
                        foreach (var fragment in particle.Data)
                        {
                            var fragmentBounds = fragment.BoundsInMeasurementCoordinates(tileProvider);
                            if (tileBounds.IntersectsWith(fragmentBounds))
                            {
                                DrawParticleFragment(fragment, fragmentBounds, lockedBitmap, ColourTable[colourIndex]);
                            }
                        }
                        // The colour advances only for particles that overlap the image, wrapping
                        // through the table. With ten colours, index 9 goes back to 0.
                        colourIndex = (++colourIndex) % ColourTable.Length;
                    }
                }

                if (renderTileBoundaries)
                {
                    // Lines start one tile width in, not at 0. With width 1000 and TileWidth 400,
                    // vertical lines go at x = 400 and 800 only.
                    for (int x = tileProvider.TileWidth; x < lockedBitmap.Width; x += tileProvider.TileWidth)
                    {
                        lockedBitmap.SetRegion(new Rectangle(x, 0, 1, lockedBitmap.Height), Color.White);
                    }
                    for (int y = tileProvider.TileHeight; y < lockedBitmap.Height; y += tileProvider.TileHeight)
                    {
                        lockedBitmap.SetRegion(new Rectangle(0, y, lockedBitmap.Width, 1), Color.White);
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// This array is public and mutable; its length sets how many drawn particles pass before a
        /// colour repeats.
        /// </summary>
        public static Color[] ColourTable = new[] {Color.Blue, Color.Green, Color.Red, Color.Yellow, Color.Cyan, Color.Magenta, Color.DarkViolet,
            Color.Orange, Color.BurlyWood, Color.LawnGreen};


        /// <summary>
        /// Fragment pixel coordinates are local to the fragment, so adding the bounds' top-left
        /// corner places them in the bitmap. Pixels that land outside the bitmap are skipped, which
        /// lets partly visible fragments be drawn.
        /// </summary>
        private static void DrawParticleFragment(ClassifiedResult.Interface.Particles.IParticleFragment<short> fragment, Rectangle fragmentBounds, LockedBitmap lockedBitmap, Color pixelColour)
        {
            Rendario.Applications.WelterenMineral.Utils.ColorExtensions.Colour2Hsv(pixelColour, out var h, out var s, out var v);

            var coordinates = fragment.GetForegroundPixelCoordinates().Select(p => new
            {
                GlobalCoordinates = new Point(p.X + fragmentBounds.Left, p.Y + fragmentBounds.Y),
                BmColor = Rendario.Applications.WelterenMineral.Utils.ColorExtensions.Hsv2Colour(h, s, fragment[p.X, p.Y] / 255.0, 255)
            }).ToList();

            foreach (var coords in coordinates)
            {
                if (coords.GlobalCoordinates.X >= 0 && coords.GlobalCoordinates.X < lockedBitmap.Width && coords.GlobalCoordinates.Y >= 0 && coords.GlobalCoordinates.Y < lockedBitmap.Height)
                    lockedBitmap[coords.GlobalCoordinates.X, coords.GlobalCoordinates.Y] = pixelColour;
            }
        }

        /// <summary>
        /// Uses the same placement and clipping as the short overload, writing pixelColour at every
        /// foreground pixel that falls inside the bitmap.
        /// </summary>
        private static void DrawParticleFragment(ClassifiedResult.Interface.Particles.IParticleFragment<byte> fragment, Rectangle fragmentBounds, LockedBitmap lockedBitmap, Color pixelColour)
        {
            var coordinates = fragment.GetForegroundPixelCoordinates().Select(p => new Point(p.X + fragmentBounds.Left, p.Y + fragmentBounds.Top)).ToList();

            foreach (var coords in coordinates)
            {
                if (coords.X >= 0 && coords.X < lockedBitmap.Width && coords.Y >= 0 && coords.Y < lockedBitmap.Height)
                    lockedBitmap[coords.X, coords.Y] = pixelColour;
            }
        }
    }
}
