// Part of the simulated microscope: the specimen the simulated cameras and scans image. An unbounded, aperiodic field
// of round particles of several sizes at seeded random places (one in each 200 nm cell, so no shift maps it onto
// itself), whose image moves with the stage (x, y), the image beam shift and beam tilt times defocus, and blurs with
// the distance from focus (defocus plus stage height).
using System;
using Rendario.Imaging;

namespace MicroscopeStub
{
    public static class SimulatedSpecimen
    {
        /// <summary>Side of the cells of the particle field, in meters: each cell holds one particle at a random place.</summary>
        public const double Cell = 200e-9;

        /// <summary>Seed of the particle places and sizes.</summary>
        public const ulong Seed = 19;

        /// <summary>The particle radii (Gaussian widths), in meters.</summary>
        private static readonly double[] Radii = { 20e-9, 30e-9, 40e-9, 60e-9 };

        /// <summary>Image offset (meters at the specimen) from the stage, image shift and beam tilt times defocus.</summary>
        public static (double X, double Y) Offset()
        {
            var m = SimulatedMicroscope.Current;
            var optics = m.Optics as IomOpticsRCW.IOptics2;
            var stage = m.Position;
            double shiftX = 0, shiftY = 0, tiltX = 0, tiltY = 0, defocus = 0;
            if (optics != null)
            {
                shiftX = optics.RawImageBeamShift.x;
                shiftY = optics.RawImageBeamShift.y;
                var beam = optics.Deflectors[IomOpticsRCW.enDeflector.Beam] as IomOpticsRCW.IBeamDcDeflector;
                if (beam != null) { tiltX = beam.Alignments.Tilt.x; tiltY = beam.Alignments.Tilt.y; }
                defocus = optics.Defocus;
            }
            // A beam tilted by t (rad) displaces a defocused image by t * defocus; a stage tilted by alpha (about the
            // stage's x axis) displaces an object at height z by z * sin(alpha) across that axis, along y.
            var z = stage.z;
            return (-stage.x + shiftX + tiltX * (defocus + z),
                    -stage.y + shiftY + tiltY * (defocus + z) + z * Math.Sin(stage.a));
        }

        /// <summary>Blur radius (meters at the specimen) from the distance to focus.</summary>
        public static double Blur()
        {
            var m = SimulatedMicroscope.Current;
            var optics = m.Optics as IomOpticsRCW.IOptics2;
            var defocus = (optics?.Defocus ?? 0) + m.Position.z;
            return 20e-9 + Math.Abs(defocus) * 0.01;
        }

        /// <summary>Field of view of a STEM scan, in meters at the specimen.</summary>
        public static double ScanFieldOfView()
            => ((SimulatedMicroscope.Current.Optics as IomOpticsRCW.IOptics2)?.GetFullScanFieldOfView().x) ?? 1e-6;

        /// <summary>Renders a STEM frame of the whole scan field of view.</summary>
        public static void RenderScan(RawImage image, double dwellTime)
        {
            var pixelSize = ScanFieldOfView() / image.Descriptor.Width;
            var max = image.Descriptor.Bits == 8 ? 255 : 60000;
            var (offsetX, offsetY) = Offset();
            var density = Density(image.Descriptor.Width, image.Descriptor.Height, offsetX, offsetY, pixelSize, Blur());
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    image.SetValue(x, y, Math.Min(max, max * density[y, x]));
        }

        /// <summary>
        /// Particle density at the specimen points (originX + x * pixelSize, originY + y * pixelSize): each particle
        /// adds 1 at its center at focus, spread over its radius and the blur.
        /// </summary>
        private static double[,] Density(int width, int height, double originX, double originY, double pixelSize, double blur)
        {
            // A field smoother than four pixels is computed on a coarser grid (a quarter of the narrowest width) and
            // interpolated.
            var factor = (int)(Math.Sqrt(Radii[0] * Radii[0] + blur * blur) / (4 * pixelSize));
            if (factor > 1)
            {
                var coarse = Density(width / factor + 2, height / factor + 2, originX, originY, pixelSize * factor, blur);
                var fine = new double[height, width];
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        int cx = x / factor, cy = y / factor;
                        double fx = x % factor / (double)factor, fy = y % factor / (double)factor;
                        fine[y, x] = (coarse[cy, cx] * (1 - fx) + coarse[cy, cx + 1] * fx) * (1 - fy) + (coarse[cy + 1, cx] * (1 - fx) + coarse[cy + 1, cx + 1] * fx) * fy;
                    }
                return fine;
            }

            var density = new double[height, width];
            var reach = 4 * Math.Sqrt(Radii[Radii.Length - 1] * Radii[Radii.Length - 1] + blur * blur);
            var firstX = (long)Math.Floor((originX - reach) / Cell);
            var lastX = (long)Math.Floor((originX + width * pixelSize + reach) / Cell);
            var firstY = (long)Math.Floor((originY - reach) / Cell);
            var lastY = (long)Math.Floor((originY + height * pixelSize + reach) / Cell);
            var columns = new double[width];
            for (var cy = firstY; cy <= lastY; cy++)
                for (var cx = firstX; cx <= lastX; cx++)
                {
                    // The particle of the cell, in pixels: its center, its width with the blur, its peak (the blur spreads
                    // the same signal).
                    var radius = Radii[(int)(Random(cx, cy, 2) * Radii.Length)];
                    var sigma = Math.Sqrt(radius * radius + blur * blur);
                    var px = ((cx + Random(cx, cy, 0)) * Cell - originX) / pixelSize;
                    var py = ((cy + Random(cx, cy, 1)) * Cell - originY) / pixelSize;
                    var s = sigma / pixelSize;
                    var peak = radius * radius / (sigma * sigma);
                    int x0 = Math.Max(0, (int)Math.Ceiling(px - 4 * s)), x1 = Math.Min(width - 1, (int)Math.Floor(px + 4 * s));
                    int y0 = Math.Max(0, (int)Math.Ceiling(py - 4 * s)), y1 = Math.Min(height - 1, (int)Math.Floor(py + 4 * s));
                    if (x0 > x1 || y0 > y1) continue;
                    for (var x = x0; x <= x1; x++) columns[x] = Math.Exp(-(x - px) * (x - px) / (2 * s * s));
                    for (var y = y0; y <= y1; y++)
                    {
                        var row = peak * Math.Exp(-(y - py) * (y - py) / (2 * s * s));
                        for (var x = x0; x <= x1; x++) density[y, x] += row * columns[x];
                    }
                }
            return density;
        }

        /// <summary>A seeded random number in [0, 1), the same for the same cell and index.</summary>
        private static double Random(long cx, long cy, int index)
        {
            var h = Seed + (ulong)cx * 0x9E3779B97F4A7C15UL + (ulong)cy * 0xC2B2AE3D27D4EB4FUL + (ulong)index * 0x165667B19E3779F9UL;
            h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
            h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
            h ^= h >> 31;
            return (h >> 11) / (double)(1UL << 53);
        }

        /// <summary>Renders the specimen into a 16-bit image; pixel (0,0) lies at sensor pixel (left, top) of a sensor with the given pixel size.</summary>
        public static void Render(RawImage image, int left, int top, int binning, double pixelSize, double exposureTime)
        {
            var (offsetX, offsetY) = Offset();
            // The camera's pixel size is at the sensor: at the specimen it is divided by the magnification.
            var magnification = (SimulatedMicroscope.Current.Optics as IomOpticsRCW.IOptics2)?.GetMagnification()?.NominalValue ?? 1;
            var size = pixelSize * binning / Math.Max(1, magnification);
            var counts = Math.Min(60000, 20000 * exposureTime + 500);
            var density = Density(image.Descriptor.Width, image.Descriptor.Height, left / (double)binning * size + offsetX, top / (double)binning * size + offsetY, size, Blur());
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    image.SetPixel16(x, y, (ushort)Math.Min(ushort.MaxValue, 200 + counts * density[y, x]));
        }
    }
}
