/*
 * Builds small greyscale images in memory and checks the particle pipeline on them: finding
 * fragments with each splitter algorithm, the first-pass size limit, joining particles cut by tile
 * edges, fitting classified grain regions into a fragment mask and measuring the borders grains
 * share, merging outlines, and finding centroids. Images are byte arrays of rows by columns by one
 * channel, indexed [y, x, 0], and every fragment search uses the threshold of 40. The grain tests
 * build the same property calculator, and their expected border lengths come out at half the
 * counted pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.Types;
using ClassifiedResult.Types.Particles;
using ImageProcessing.MaskProcessing;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 018 (image processing) on greyscale images made here: fragments, particles across tiles, grain fitting,
    /// perimeter joining and centroids.
    /// </summary>
    public class ImageTests
    {
        /// <summary>
        /// Pixels with exactly this value count as background, as PixelsAtTheThresholdAreBackground
        /// shows.
        /// </summary>
        private const short Threshold = 40;

        /// <summary>
        /// Background 10; discs brighter at their centre (BSE-like); two touching grains with a darker seam where they meet.
        /// </summary>
        private static byte[,,] MakeParticlesImage()
        {
            // 64 rows by 96 columns; Disc takes the centre as x then y.
            var image = new byte[64, 96, 1];
            Fill(image, 10);
            // Discs as (x, y, r, base): a lone bright disc (14, 14, 8, 190), a dim one (14, 46, 7,
            // 120), then the pair (40, 20, 9, 170) and (56, 20, 9, 140), whose centres are 16
            // apart against radii summing to 18, so they overlap and the later one is painted over
            // the earlier.
            Disc(image, 14, 14, 8, 190);
            Disc(image, 14, 46, 7, 120);
            Disc(image, 40, 20, 9, 170);
            Disc(image, 56, 20, 9, 140);
            for (var y = 0; y < 64; y++)
            {
                // The seam: 64 is 8 squared, the distance from column 48 to both pair centres, so
                // (y - 20)^2 <= 17 picks rows 16 to 24, the column's pixels lying in both discs;
                // 60 stays above the threshold but is darker than either grain.
                if (Math.Sqrt(64 + (y - 20) * (y - 20)) <= 9) image[y, 48, 0] = 60;
            }
            // This disc spans rows 24 to 40, across row 32, so with 48x32 tiles it is cut between
            // two tiles.
            Disc(image, 80, 32, 8, 150);
            return image;
        }

        private static void Fill(byte[,,] image, byte value)
        {
            for (var y = 0; y < image.GetLength(0); y++)
                for (var x = 0; x < image.GetLength(1); x++)
                    image[y, x, 0] = value;
        }

        private static void Disc(byte[,,] image, int cx, int cy, int r, int value)
        {
            for (var y = 0; y < image.GetLength(0); y++)
                for (var x = 0; x < image.GetLength(1); x++)
                {
                    var d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    // Brightness rises by up to 12 towards the centre, plus a ripple of 0 to 4
                    // from the position; at the bright disc's centre (14, 14) that is 190 + 12 +
                    // (98 + 182) % 5 = 202, and no pixel here passes 206, so the byte cast never
                    // wraps.
                    if (d <= r) image[y, x, 0] = (byte)(value + 12 * (1 - d / r) + (x * 7 + y * 13) % 5);
                }
        }

        private static ParticulateTileDataset CreateParticulation()
        {
            var fragmentFactory = new ParticleFragmentFactory<byte>();
            return new ParticulateTileDataset(fragmentFactory, new ParticleFactory<byte>(), new ParticleSplitterFactory(fragmentFactory));
        }

        private static IList<IParticleFragment<byte>> FindFragments(byte[,,] image, ParticleSplitterAlgorithm algorithm, int minimumSize = 4)
        {
            // Tile width and height equal the image, so the dataset holds a single tile.
            var dataSet = new GridDataSet(image, image.GetLength(1), image.GetLength(0));
            using (var tile = dataSet.TileProvider.Tiles.Single())
            {
                var particulation = CreateParticulation();
                switch (algorithm)
                {
                    case ParticleSplitterAlgorithm.New:
                        return particulation.FindParticleFragmentsAdvanced(tile, Threshold, minimumSize, CancellationToken.None).ParticleFragments;
                    case ParticleSplitterAlgorithm.MLA:
                        return particulation.FindParticleFragmentsMLA(tile, Threshold, 0, minimumSize, CancellationToken.None).ParticleFragments;
                    default:
                        return particulation.FindParticleFragments(tile, Threshold, minimumSize).ParticleFragments;
                }
            }
        }

        /// <summary>
        /// The scene has five grains in four blobs: the overlapping pair is one blob unless it is
        /// split.
        /// </summary>
        [Theory]
        [InlineData(ParticleSplitterAlgorithm.Old, 4)]  // threshold and erosion: the touching pair stays one fragment
        [InlineData(ParticleSplitterAlgorithm.New, 5)]  // distance transform (EDeagg): the pair's neck splits it
        [InlineData(ParticleSplitterAlgorithm.MLA, 5)]  // first pass then TDeagg: the darker seam splits it
        public void FindsTheFragmentsOfATile(ParticleSplitterAlgorithm algorithm, int expected)
        {
            var fragments = FindFragments(MakeParticlesImage(), algorithm);

            Assert.Equal(expected, fragments.Count);
            // The separate bright disc is found whole by every splitter: 17x17 box, 197 pixels.
            var bright = fragments.Single(f => f.Left == 6 && f.Top == 6);
            Assert.Equal(17, bright.Width);
            Assert.Equal(197, bright.PixelCountIncludingInternalPorosity);
            // Fragment-local [8, 8] is image pixel (14, 14), the disc centre worked out in Disc as
            // 202.
            Assert.InRange(bright.BsePixels[8, 8, 0], 200, 206);
        }

        [Fact]
        public void SplitPairKeepsEachGrainsPixelsApart()
        {
            // Both grains of the pair reach up to row 20 - 9 = 11; ordered by Left, the brighter
            // grain centred at x 40 comes first.
            var fragments = FindFragments(MakeParticlesImage(), ParticleSplitterAlgorithm.MLA).Where(f => f.Top == 11).OrderBy(f => f.Left).ToList();

            Assert.Equal(2, fragments.Count);
            // The seam column 48 may fall to either piece, so the left one ends by column 48 and
            // the right one starts there or later.
            Assert.True(fragments[0].Left + fragments[0].Width <= 49);
            Assert.True(fragments[1].Left >= 48);
            // Each piece keeps only its own grain's BSE (the bright one ~170+, the dim one ~140+).
            Assert.True(fragments[0].GetForegroundPixelCoordinates().Average(p => fragments[0].BsePixels[p.Y, p.X, 0]) > 160);
            Assert.True(fragments[1].GetForegroundPixelCoordinates().Average(p => fragments[1].BsePixels[p.Y, p.X, 0]) < 160);
        }

        [Fact]
        public void PixelsAtTheThresholdAreBackground()
        {
            var image = new byte[20, 20, 1];
            Disc(image, 10, 10, 5, 100);
            // A full column at exactly 40, clear of the disc's columns 5 to 15; with minimum size
            // 1 it would be a second fragment if the threshold value counted as foreground.
            for (var y = 0; y < 20; y++) image[y, 1, 0] = (byte)Threshold;

            var fragments = FindFragments(image, ParticleSplitterAlgorithm.Old, 1);

            Assert.Single(fragments);
        }

        [Fact]
        public void FirstPassDropsParticlesNoLargerThanTheMinimumSize()
        {
            var image = new byte[20, 40, 1];
            for (var x = 2; x < 6; x++) for (var y = 2; y < 7; y++) image[y, x, 0] = 200;      // 20 pixels: dropped
            for (var x = 20; x < 27; x++) for (var y = 2; y < 5; y++) image[y, x, 0] = 200;    // 21 pixels: kept

            using (var tileImage = new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(image))
            {
                // With minimum size 20 the 4x5 block of exactly 20 pixels is dropped and the 7x3
                // block of 21 kept, so only larger particles pass.
                var particles = new ImageProcessing.FirstPassSplitter(tileImage, Threshold, 0, 20).FirstPassDeagg();

                Assert.Single(particles);
                Assert.Equal(21, particles[0].Pixels.Count);
            }
        }

        [Fact]
        public void JoinsParticlesAcrossTiles()
        {
            // 48x32 tiles cut the 96x64 image into four; the assertions below fix their ids as 0
            // and 1 along the top row and 3 below 1.
            var dataSet = new GridDataSet(MakeParticlesImage(), 48, 32);

            var particles = CreateParticulation().FindParticles(dataSet, Threshold, 1).Particles;

            // Four particles, because the overlapping pair stays one here, with ids 0 to 3 and no
            // gaps.
            Assert.Equal(4, particles.Count);
            Assert.Equal(Enumerable.Range(0, 4).Select(i => (uint)i), particles.Select(p => p.Id.Value).OrderBy(v => v));
            var crossing = particles.Single(p => p.Bounds().Contains(80, 32));
            // (80 - 8, 32 - 8) with sides 2 x 8 + 1 = 17: the pieces from both tiles make up one
            // whole box.
            Assert.Equal(new Rectangle(72, 24, 17, 17), crossing.Bounds());
            Assert.Equal(new[] { 1u, 3u }, crossing.Data.Select(f => f.TileId.Value).OrderBy(v => v));
            var pair = particles.Single(p => p.Bounds().Contains(48, 20));
            // The pair spans columns 31 to 65, across the tile edge at 48, so it has fragments
            // from tiles 0 and 1.
            Assert.Equal(new[] { 0u, 1u }, pair.Data.Select(f => f.TileId.Value).OrderBy(v => v));
        }

        [Fact]
        public void UnknownSplitterAlgorithmIsRefused()
        {
            var factory = new ParticleSplitterFactory(new ParticleFragmentFactory<byte>());

            // An int cast to an undefined member of the enum is refused.
            Assert.Throws<NotImplementedException>(() => factory.Create((ParticleSplitterAlgorithm)42));
        }

        /// <summary>
        /// Grain point stub: always classified, its position the corner of a rectangle region, with
        /// no mask, no dominant range and an empty composition.
        /// </summary>
        private class ClassifiedRegion : IClassifiedGrainPoint
        {
            public ClassifiedRegion(Rectangle region) { GlobalRepresentedRegion = region; }
            public bool IsClassified => true;
            public bool IsLongAcquisition { get; set; }
            public SolidSolutionCompositionalRangeId DominantCompositionalRange => null;
            public List<PixelEncodedComposition> Composition { get; } = new List<PixelEncodedComposition>();
            public Point GlobalPosition => GlobalRepresentedRegion.Location;
            public Rectangle GlobalRepresentedRegion { get; }
            public byte[,,] RepresentedRegionMask => null;
        }

        [Fact]
        public void FitsGrainsIntoAFragmentMaskAndMeasuresTheirBorders()
        {
            // A 20x10 fragment at (100, 50); two grain regions split it at x = 110; a third lies outside it.
            var mask = new byte[10, 20, 1];
            Fill(mask, 255);
            var fragment = new ParticleFragment(new Rectangle(100, 50, 20, 10), mask, mask, new Point[0]);
            var regions = new List<IClassifiedGrainPoint>
            {
                new ClassifiedRegion(new Rectangle(90, 40, 20, 30)),
                new ClassifiedRegion(new Rectangle(110, 50, 30, 10)),
                new ClassifiedRegion(new Rectangle(300, 300, 5, 5))
            };
            // The 0.5 passed last matches the expected lengths below, each half its pixel count.
            var calculator = new WelterenMineralModel.Reporting.PropertyCalculatorFactory().Create(null, new PropertyCalculation.LiberationByAreaCalculationService(),
                new PropertyCalculation.LiberationByPerimeterCalculationService(), new PropertyCalculation.ESDCalculationService(), null, 0.5);
            var grainFusing = new GrainFusing();

            // The third region lies far outside the fragment and gives no grain; the first, 90 to
            // 109 by 40 to 69, is clipped to the fragment.
            var grains = grainFusing.FitGrainsToMask(null, fragment, regions, calculator, true);

            Assert.Equal(2, grains.Count);
            // Clipping: columns 90..109 meet 100..119 in 100..109, rows 40..69 meet 50..59 in
            // 50..59, giving a 10x10 grain.
            Assert.Equal(new Rectangle(100, 50, 10, 10), grains[0].RegionBounds);
            Assert.Equal(new Rectangle(110, 50, 10, 10), grains[1].RegionBounds);
            Assert.All(grains, g => Assert.Equal(100, g.PixelCount));

            // Top and bottom rows plus left and right columns of the 20x10 box: 60 points, 56
            // after the set merges the four shared corners.
            var outline = new HashSet<Point>(Enumerable.Range(100, 20).SelectMany(x => new[] { new Point(x, 50), new Point(x, 59) })
                                                       .Concat(Enumerable.Range(50, 10).SelectMany(y => new[] { new Point(100, y), new Point(119, y) })));
            var background = new DominantPoint();
            grains = grainFusing.CalculateGrainRegionMetadata(calculator, background, outline, grains, new Semaphore(2, 2));

            // 10 perimeter pixels of each grain face the other: 5 um; 28 lie on the particle's outline: 14 um.
            Assert.Equal(5.0, grains[0].Associations[grains[1]]);
            Assert.Equal(5.0, grains[1].Associations[grains[0]]);
            // Grain 0's share of the outline is its left column of 10 plus 9 further top and 9
            // further bottom pixels, 28 in all, and 28 x 0.5 gives 14.
            Assert.Equal(14.0, grains[0].Associations[background]);
        }

        [Fact]
        public void JoinsFragmentPerimetersAndFindsTheCentroid()
        {
            // Outlines of two 10x10 squares side by side: (0,0)-(9,9) and (10,0)-(19,9).
            Point[] Square(int left) => Enumerable.Range(0, 10).SelectMany(i => new[]
            {
                new Point(left + i, 0), new Point(left + i, 9), new Point(left, i), new Point(left + 9, i)
            }).Distinct().ToArray();
            // Each Square gives 40 points, 36 after Distinct removes the repeated corners; both
            // are moved 200 rows down.
            var perimeters = new List<Point[]> { Square(100), Square(110) }.Select(p => p.Select(q => new Point(q.X, q.Y + 200)).ToArray()).ToList();

            var joined = new PerimeterMerge().JoinPerimeters(perimeters);

            Assert.Equal(100, joined.Min(p => p.X));
            Assert.Equal(119, joined.Max(p => p.X));
            Assert.Equal(200, joined.Min(p => p.Y));
            Assert.Equal(209, joined.Max(p => p.Y));
            var centroid = new CentroidFactory().FindCentroidFromPerimeter(joined);
            // The joined box runs 100..119 by 200..209: midpoints 109.5 and 204.5, and Item2 is
            // that 20x10 box.
            Assert.Equal(109.5, centroid.Item1.X, 3);
            Assert.Equal(204.5, centroid.Item1.Y, 3);
            Assert.Equal(20, centroid.Item2.Width);
            Assert.Equal(10, centroid.Item2.Height);
        }

        [Fact]
        public void PerimeterMergeRefusesNoPerimetersAndPassesOneThrough()
        {
            var merge = new PerimeterMerge();
            var single = new[] { new Point(1, 1), new Point(3, 1), new Point(3, 3) };

            Assert.Throws<ArgumentException>(() => merge.JoinPerimeters(new List<Point[]>()));
            // One perimeter comes back as the same array, not a copy.
            Assert.Same(single, merge.JoinPerimeters(new List<Point[]> { single }));
        }

        [Fact]
        public void CentroidOfAOnePixelWideOutlineIsItsBoxCentre()
        {
            // Seven points (4, 4) to (4, 10) in one column, enclosing no area.
            var line = Enumerable.Range(4, 7).Select(y => new Point(4, y)).ToArray();

            var centroid = new CentroidFactory().FindCentroidFromPerimeter(line);

            Assert.Equal(new PointF(4, 7), centroid.Item1);
        }

        [Fact]
        public void InteriorCentroidLiesDeepInsideTheGrain()
        {
            // A 21x11 grain of even grey: no band is applied, the deepest point of the mask is its middle.
            var mask = new byte[11, 21, 1];
            var bse = new byte[11, 21, 1];
            // Mask rows 1..9 and columns 1..19 with an empty border; the middle row is 5, while
            // along the long side columns 5 to 15 all lie at least 5 from the border, hence the
            // range for X.
            for (var y = 1; y < 10; y++) for (var x = 1; x < 20; x++) { mask[y, x, 0] = 255; bse[y, x, 0] = 150; }

            var centre = new CentroidFactory().FindInteriorCentroid(mask, bse, new Size(21, 11));

            Assert.Equal(5, centre.Y);
            Assert.InRange(centre.X, 5, 15);
        }

        [Fact]
        public void AGrainWithSeventeenNeighboursStillBordersTheBackground()
        {
            // A 17x2 particle: its top row one grain, each pixel of the bottom row a grain of its own.
            var mask = new byte[2, 17, 1];
            Fill(mask, 255);
            var fragment = new ParticleFragment(new Rectangle(100, 50, 17, 2), mask, mask, new Point[0]);
            var regions = new List<IClassifiedGrainPoint> { new ClassifiedRegion(new Rectangle(100, 50, 17, 1)) };
            // Each bottom pixel becomes its own 1x1 region, 18 regions in all, the top row's
            // first.
            regions.AddRange(Enumerable.Range(100, 17).Select(x => new ClassifiedRegion(new Rectangle(x, 51, 1, 1))));
            var calculator = new WelterenMineralModel.Reporting.PropertyCalculatorFactory().Create(null, new PropertyCalculation.LiberationByAreaCalculationService(),
                new PropertyCalculation.LiberationByPerimeterCalculationService(), new PropertyCalculation.ESDCalculationService(), null, 0.5);
            var grainFusing = new GrainFusing();
            var grains = grainFusing.FitGrainsToMask(null, fragment, regions, calculator, true);
            // Two pixels high, so every pixel of both rows lies on the outline: 34 points.
            var outline = new HashSet<Point>(Enumerable.Range(100, 17).SelectMany(x => new[] { new Point(x, 50), new Point(x, 51) }));
            var background = new DominantPoint();

            grains = grainFusing.CalculateGrainRegionMetadata(calculator, background, outline, grains, new Semaphore(2, 2));

            // The top row's outline walks there and back: 32 pixels face the background (16 um), two face each inner
            // bottom grain (1 um) and one each end grain (0.5 um).
            var top = grains[0].Associations;
            // TryGetValue with a default of 0 turns a missing border into a failed comparison
            // rather than a thrown exception.
            Assert.Equal(16.0, top.TryGetValue(background, out var length) ? length : 0);
            var expected = new[] { 0.5 }.Concat(Enumerable.Repeat(1.0, 15)).Concat(new[] { 0.5 });
            // Skip(1) expects grains in region order, the top row first and then the bottom pixels
            // left to right.
            Assert.Equal(expected, grains.Skip(1).Select(g => top.TryGetValue(g, out var l) ? l : 0));
        }

        [Fact]
        public void TDeaggWithoutEDeaggKeepsAnUnsplitParticleWhole()
        {
            var image = new byte[30, 30, 1];
            // One round disc, radius 9, with no neck or seam to split along.
            Disc(image, 15, 15, 9, 150);

            using (var tileImage = new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(image))
            {
                var particle = new ImageProcessing.FirstPassSplitter(tileImage, Threshold, 0, 4).FirstPassDeagg().Single();

                var pieces = new ImageProcessing.TDeagg(tileImage, Threshold, 0, 4).Deagglomerate(particle, 0, 6);

                Assert.Single(pieces);
                Assert.Equal(particle.Pixels.Count, pieces[0].Pixels.Count);
            }
        }

        [Fact]
        public void InteriorCentroidOfAnEllipticalGrainIsItsCentre()
        {
            // An even grey ellipse, 17 pixels long and 9 high, centred at (10, 10): the distances along its long axis
            // differ by fractions of a pixel, and the deepest point is the centre.
            var mask = new byte[21, 21, 1];
            var bse = new byte[21, 21, 1];
            // Semi-axes 8 across (64 = 8 squared) and 4 down (16): columns 2..18 and rows 6..14.
            for (var y = 0; y < 21; y++) for (var x = 0; x < 21; x++)
                if ((x - 10) * (x - 10) / 64.0 + (y - 10) * (y - 10) / 16.0 <= 1) { mask[y, x, 0] = 255; bse[y, x, 0] = 150; }

            var centre = new CentroidFactory().FindInteriorCentroid(mask, bse, new Size(21, 21));

            // The exact centre is required, not a range as for the rectangle.
            Assert.Equal(new Point(10, 10), centre);
        }

        [Fact]
        public void InteriorCentroidWithOffsetOfAnEllipticalGrainIsItsCentre()
        {
            // The ellipse of the test above, its grain placed at (7, 3) in a larger bse image.
            var mask = new byte[21, 21, 1];
            var bse = new byte[30, 30, 1];
            // Mask pixel (x, y) sits at bse (x + 7, y + 3); the expected result is still in mask
            // coordinates.
            for (var y = 0; y < 21; y++) for (var x = 0; x < 21; x++)
                if ((x - 10) * (x - 10) / 64.0 + (y - 10) * (y - 10) / 16.0 <= 1) { mask[y, x, 0] = 255; bse[y + 3, x + 7, 0] = 150; }

            var centre = new CentroidFactory().FindInteriorCentroid_WithOffset(mask, bse, new Size(21, 21), new Point(7, 3));

            Assert.Equal(new Point(10, 10), centre);
        }

        [Fact]
        public void AJoinedOutlineJoinsAgainWithAnOutlineItTouches()
        {
            // Outlines of three 10x10 squares in a row, walked round from their top-left corner. The first two are
            // joined (the joined outline keeps only its corners), then joined with the third.
            Point[] Square(int left) => Enumerable.Range(0, 9).Select(i => new Point(left + i, 200))
                .Concat(Enumerable.Range(0, 9).Select(i => new Point(left + 9, 200 + i)))
                .Concat(Enumerable.Range(0, 9).Select(i => new Point(left + 9 - i, 209)))
                .Concat(Enumerable.Range(0, 9).Select(i => new Point(left, 209 - i))).ToArray();
            var merge = new PerimeterMerge();
            // Each Square walks 36 points: 9 along the top, 9 down the right, 9 back along the
            // bottom and 9 up the left, every corner once.
            var firstTwo = merge.JoinPerimeters(new List<Point[]> { Square(100), Square(110) });

            // The third square's column 120 lies next to column 119 of the joined outline.
            var joined = merge.JoinPerimeters(new List<Point[]> { firstTwo, Square(120) });

            Assert.Equal(100, joined.Min(p => p.X));
            Assert.Equal(129, joined.Max(p => p.X));
            Assert.Equal(200, joined.Min(p => p.Y));
            Assert.Equal(209, joined.Max(p => p.Y));
        }
    }
}
