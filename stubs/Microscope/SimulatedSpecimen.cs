// Part of the simulated microscope: the specimen the simulated cameras and scans image. A field of round particles
// whose image moves with the stage (x, y), the image beam shift and beam tilt times defocus, and blurs with the
// distance from focus (defocus plus stage height).
using System;
using Rendario.Imaging;

namespace MicroscopeStub
{
    public static class SimulatedSpecimen
    {
        /// <summary>Specimen distance between particles, in meters.</summary>
        public const double Pitch = 200e-9;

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
            // A beam tilted by t (rad) displaces a defocused image by t * defocus; a stage tilted by alpha displaces
            // an object at height z by z * sin(alpha).
            var z = stage.z;
            return (-stage.x + shiftX + tiltX * (defocus + z) + z * Math.Sin(stage.a),
                    -stage.y + shiftY + tiltY * (defocus + z));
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
            var blur = Blur();
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    image.SetValue(x, y, Math.Min(max, max * Intensity(x * pixelSize + offsetX, y * pixelSize + offsetY, blur)));
        }

        /// <summary>Particle density at a specimen point: 1 at a particle center, falling off with the blur.</summary>
        private static double Intensity(double sx, double sy, double blur)
        {
            var dx = sx - Math.Round(sx / Pitch) * Pitch;
            var dy = sy - Math.Round(sy / Pitch) * Pitch;
            var r2 = (dx * dx + dy * dy) / (2 * (40e-9 * 40e-9 + blur * blur));
            return Math.Exp(-r2) * (40e-9 / Math.Sqrt(40e-9 * 40e-9 + blur * blur));
        }

        /// <summary>Renders the specimen into a 16-bit image; pixel (0,0) lies at sensor pixel (left, top) of a sensor with the given pixel size.</summary>
        public static void Render(RawImage image, int left, int top, int binning, double pixelSize, double exposureTime)
        {
            var (offsetX, offsetY) = Offset();
            var blur = Blur();
            // The camera's pixel size is at the sensor: at the specimen it is divided by the magnification.
            var magnification = (SimulatedMicroscope.Current.Optics as IomOpticsRCW.IOptics2)?.GetMagnification()?.NominalValue ?? 1;
            var size = pixelSize * binning / Math.Max(1, magnification);
            var counts = Math.Min(60000, 20000 * exposureTime + 500);
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                {
                    var sx = (left / (double)binning + x) * size + offsetX;
                    var sy = (top / (double)binning + y) * size + offsetY;
                    var dx = sx - Math.Round(sx / Pitch) * Pitch;
                    var dy = sy - Math.Round(sy / Pitch) * Pitch;
                    var r2 = (dx * dx + dy * dy) / (2 * (40e-9 * 40e-9 + blur * blur));
                    var value = 200 + counts * Math.Exp(-r2) * (40e-9 / Math.Sqrt(40e-9 * 40e-9 + blur * blur));
                    image.SetPixel16(x, y, (ushort)Math.Min(ushort.MaxValue, value));
                }
        }
    }
}
