/*
 * Runs image-processing jobs on an image file read as 8-bit grey. image-fragments treats the whole
 * image as one tile and splits it with one of three algorithms. image-particles and
 * image-perimeters cut the image into tiles of the given size and join fragments into particles;
 * image-perimeters also merges each particle's fragment perimeters and computes centroids.
 * image-grains takes the image as a single fragment mask, fits rectangle regions into it and
 * prints the grains and their borders. With too few arguments, each verb prints its usage and
 * returns 2; otherwise it returns 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.Types;
using ClassifiedResult.Types.Particles;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using ImageProcessing.MaskProcessing;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace Host
{
    /// <summary>
    /// Jobs of part 018 (image processing) on greyscale image files: particle fragments of a tile, particles joined
    /// across tiles, grains fitted into a fragment mask, and joined perimeters with their centroids.
    /// </summary>
    public static class VerbsImage
    {
        [Verb("image-fragments", "IMAGE THRESHOLD [Old|New|MLA] [MIN-SIZE] [LOWER-THRESHOLD]  (fragments of the image as one tile)")]
        static int ImageFragments(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: image-fragments IMAGE THRESHOLD [Old|New|MLA] [MIN-SIZE] [LOWER-THRESHOLD]");
                return 2;
            }

            var pixels = LoadGreyscale(args[0]);
            var threshold = short.Parse(args[1], CultureInfo.InvariantCulture);
            // The name is matched ignoring case, so "mla" selects MLA. An unknown name throws
            // ArgumentException, and an omitted one selects Old.
            var algorithm = args.Length > 2 ? (ParticleSplitterAlgorithm)Enum.Parse(typeof(ParticleSplitterAlgorithm), args[2], true) : ParticleSplitterAlgorithm.Old;
            var minimumSize = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 1;
            // The lower threshold is used only by the MLA algorithm.
            var lowerThreshold = args.Length > 4 ? short.Parse(args[4], CultureInfo.InvariantCulture) : (short)0;

            // The tile size is the image size, so the data set has a single tile.
            var dataSet = new GridDataSet(pixels, pixels.GetLength(1), pixels.GetLength(0));
            var particulation = CreateParticulateTileDataset();
            using (var tile = dataSet.TileProvider.Tiles.First())
            {
                IParticlesSeparationResult result;
                // Old and any other value not handled below use the plain splitter; New and MLA
                // run without a cancellation token.
                switch (algorithm)
                {
                    case ParticleSplitterAlgorithm.New:
                        result = particulation.FindParticleFragmentsAdvanced(tile, threshold, minimumSize, CancellationToken.None);
                        break;
                    case ParticleSplitterAlgorithm.MLA:
                        result = particulation.FindParticleFragmentsMLA(tile, threshold, lowerThreshold, minimumSize, CancellationToken.None);
                        break;
                    default:
                        result = particulation.FindParticleFragments(tile, threshold, minimumSize);
                        break;
                }

                Console.WriteLine($"{algorithm}: {result.ParticleFragments.Count} fragments");
                foreach (var fragment in result.ParticleFragments)
                {
                    // Area is GreensCount to one decimal; the perimeter is reported as its number
                    // of points.
                    Console.WriteLine($"  {fragment.FragmentId}: bounds {Format(new Rectangle(fragment.Left, fragment.Top, fragment.Width, fragment.Height))}" +
                                      $", pixels {fragment.PixelCountIncludingInternalPorosity}, area {fragment.GreensCount:0.#}" +
                                      $", mean BSE {MeanBse(fragment):0}, perimeter {fragment.Perimeter.Length} points");
                }
            }

            return 0;
        }

        [Verb("image-particles", "IMAGE THRESHOLD TILE-WIDTH TILE-HEIGHT [MIN-SIZE]  (particles joined across tiles)")]
        static int ImageParticles(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: image-particles IMAGE THRESHOLD TILE-WIDTH TILE-HEIGHT [MIN-SIZE]");
                return 2;
            }

            var pixels = LoadGreyscale(args[0]);
            var dataSet = new GridDataSet(pixels, int.Parse(args[2], CultureInfo.InvariantCulture), int.Parse(args[3], CultureInfo.InvariantCulture));
            var minimumSize = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 1;

            var particles = CreateParticulateTileDataset().FindParticles(dataSet, short.Parse(args[1], CultureInfo.InvariantCulture), minimumSize);

            Console.WriteLine($"{particles.Particles.Count} particles");
            foreach (var particle in particles.Particles)
            {
                // Pixels are summed over all of a particle's fragments, and a tile appears once
                // for each fragment it holds.
                Console.WriteLine($"  {particle.Id}: bounds {Format(particle.Bounds())}, pixels {particle.Data.Sum(f => f.PixelCountIncludingInternalPorosity)}" +
                                  $", fragments in {string.Join(", ", particle.Data.Select(f => f.TileId.ToString()))}");
            }

            return 0;
        }

        [Verb("image-perimeters", "IMAGE THRESHOLD TILE-WIDTH TILE-HEIGHT [MIN-SIZE]  (each particle's joined perimeter and centroids)")]
        static int ImagePerimeters(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: image-perimeters IMAGE THRESHOLD TILE-WIDTH TILE-HEIGHT [MIN-SIZE]");
                return 2;
            }

            var pixels = LoadGreyscale(args[0]);
            var dataSet = new GridDataSet(pixels, int.Parse(args[2], CultureInfo.InvariantCulture), int.Parse(args[3], CultureInfo.InvariantCulture));
            var minimumSize = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 1;
            var particles = CreateParticulateTileDataset().FindParticles(dataSet, short.Parse(args[1], CultureInfo.InvariantCulture), minimumSize);

            IPerimeterMerge perimeterMerge = new PerimeterMerge();
            ICentroidFactory centroidFactory = new CentroidFactory();
            foreach (var particle in particles.Particles)
            {
                // All fragment perimeters of one particle are merged into a single outline.
                var joined = perimeterMerge.JoinPerimeters(particle.Data.Select(f => f.Perimeter).ToList());
                // Item1 is the centroid point and Item2 is the bounds.
                var centroid = centroidFactory.FindCentroidFromPerimeter(joined);
                Console.WriteLine($"  {particle.Id}: {particle.Data.Count} fragment perimeters -> {joined.Length} points" +
                                  $", bounds {centroid.Item2}, centroid ({centroid.Item1.X:0.##}, {centroid.Item1.Y:0.##})");
                foreach (var fragment in particle.Data)
                {
                    // The interior centroid is computed in fragment coordinates from the
                    // fragment's mask and BSE pixels.
                    var inside = centroidFactory.FindInteriorCentroid((byte[,,])((IContiguousPixelData<byte>)fragment).Pixels, fragment.BsePixels,
                                                                      new Size(fragment.Width, fragment.Height));
                    var bounds = fragment.BoundsInMeasurementCoordinates(dataSet.TileProvider);
                    // The fragment's measurement bounds shift that centroid into image
                    // coordinates.
                    Console.WriteLine($"    {fragment.TileId} {fragment.FragmentId}: interior centroid ({bounds.X + inside.X}, {bounds.Y + inside.Y})");
                }
            }

            return 0;
        }

        [Verb("image-grains", "MASK-IMAGE MICRONS-PER-PIXEL X,Y,W,H [X,Y,W,H ...]  (grain regions fitted into a fragment mask, and their borders)")]
        static int ImageGrains(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: image-grains MASK-IMAGE MICRONS-PER-PIXEL X,Y,W,H [X,Y,W,H ...]");
                return 2;
            }

            var mask = LoadGreyscale(args[0]);
            var micronsPerPixel = double.Parse(args[1], CultureInfo.InvariantCulture);
            // The whole image is the fragment's bounds.
            var bounds = new Rectangle(0, 0, mask.GetLength(1), mask.GetLength(0));
            var perimeter = FindOuterPerimeter(mask);
            // The mask doubles as the BSE image.
            var fragment = new ParticleFragment(bounds, mask, mask, perimeter);
            // Every argument after the pixel size is one candidate region.
            var candidates = args.Skip(2).Select(a => (IClassifiedGrainPoint)new ClassifiedRegion(ParseRectangle(a))).ToList();
            // The model's property calculator for this pixel size (no mineral database and no stage
            // transform: the fitting uses only its length and area conversions).
            var propertyCalculator = new WelterenMineralModel.Reporting.PropertyCalculatorFactory().Create(null,
                new PropertyCalculation.LiberationByAreaCalculationService(), new PropertyCalculation.LiberationByPerimeterCalculationService(),
                new PropertyCalculation.ESDCalculationService(), null, micronsPerPixel);

            var grainFusing = new GrainFusing();
            var grains = grainFusing.FitGrainsToMask(null, fragment, candidates, propertyCalculator, true);
            var background = new DominantPoint();
            // The outer perimeter points are passed as a set, and the semaphore allows one permit
            // per processor.
            grains = grainFusing.CalculateGrainRegionMetadata(propertyCalculator, background, new HashSet<Point>(perimeter), grains,
                                                              new Semaphore(Environment.ProcessorCount, Environment.ProcessorCount));

            Console.WriteLine($"{grains.Count} grains");
            for (var i = 0; i < grains.Count; i++)
            {
                var grain = grains[i];
                Console.WriteLine($"  grain {i}: bounds {Format(grain.RegionBounds)}, pixels {grain.PixelCount}, area {grain.GreensCount:0.#}" +
                                  $", perimeter {grain.Perimeter.Length} points");
                // Background (empty Guid) gets -1, so it is listed first, followed by grains in
                // list order.
                foreach (var association in grain.Associations.OrderBy(a => a.Key.Id == Guid.Empty ? -1 : grains.IndexOf(a.Key)))
                {
                    // Grains are labelled by list index from 0.
                    var name = association.Key.Id == Guid.Empty ? "background" : $"grain {grains.IndexOf(association.Key)}";
                    Console.WriteLine($"    borders {name}: {association.Value:0.##} um");
                }
            }

            return 0;
        }

        private static ParticulateTileDataset CreateParticulateTileDataset()
        {
            // The same fragment factory builds both the fragments and the splitter.
            var fragmentFactory = new ParticleFragmentFactory<byte>();
            return new ParticulateTileDataset(fragmentFactory, new ParticleFactory<byte>(), new ParticleSplitterFactory(fragmentFactory));
        }

        /// <summary>
        /// The image file as 8-bit grey pixels [row, column, 0].
        /// </summary>
        private static byte[,,] LoadGreyscale(string path)
        {
            using (var mat = CvInvoke.Imread(path, ImreadModes.Grayscale))
            {
                // Imread returns an empty Mat when the file cannot be read as an image, and this
                // becomes an ArgumentException naming the path.
                if (mat.IsEmpty)
                {
                    throw new ArgumentException($"Cannot read image {path}");
                }
                using (var image = mat.ToImage<Gray, byte>())
                {
                    return image.Data;
                }
            }
        }

        private static Point[] FindOuterPerimeter(byte[,,] mask)
        {
            // FindContours works on a copy, so the loaded mask stays as read.
            using (var image = new Image<Gray, byte>((byte[,,])mask.Clone()))
            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            {
                // Only outermost contours, with every boundary pixel kept. Contours of separate
                // blobs are concatenated into one point array.
                CvInvoke.FindContours(image, contours, null, RetrType.External, ChainApproxMethod.ChainApproxNone);
                return contours.ToArrayOfArray().SelectMany(c => c).ToArray();
            }
        }

        private static double MeanBse(IParticleFragment<byte> fragment)
        {
            // BSE values are read only at foreground pixels; a fragment with none reports 0 rather
            // than letting Average throw.
            var values = fragment.GetForegroundPixelCoordinates().Select(p => (double)fragment.BsePixels[p.Y, p.X, 0]).ToList();
            return values.Count == 0 ? 0 : values.Average();
        }

        private static Rectangle ParseRectangle(string text)
        {
            var v = text.Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        private static string Format(Rectangle r) => $"({r.X},{r.Y}) {r.Width}x{r.Height}";

        /// <summary>
        /// A classified point read from the arguments: the whole rectangle is its region, with no composition.
        /// </summary>
        private class ClassifiedRegion : IClassifiedGrainPoint
        {
            public ClassifiedRegion(Rectangle region)
            {
                GlobalRepresentedRegion = region;
                // Centre by integer division: region 10,10,5,4 gives (12,12).
                GlobalPosition = new Point(region.X + region.Width / 2, region.Y + region.Height / 2);
            }

            /// <summary>
            /// Always classified, with no dominant range, an empty composition and no mask, so only
            /// the region shapes the fitting.
            /// </summary>
            public bool IsClassified => true;
            public bool IsLongAcquisition { get; set; }
            public SolidSolutionCompositionalRangeId DominantCompositionalRange => null;
            public List<PixelEncodedComposition> Composition { get; } = new List<PixelEncodedComposition>();
            public Point GlobalPosition { get; }
            public Rectangle GlobalRepresentedRegion { get; }
            public byte[,,] RepresentedRegionMask => null;
        }
    }
}
