/*
 * Concrete fragment and particle types for the particle pipeline. A fragment keeps a mask over its
 * bounding box in tile coordinates, together with the BSE pixels, outline and counts passed to it.
 * CreateNewParticleBoundaryLookup records which tile edges the box touches, and the tile provider
 * then tells whether the fragment continues into a neighbouring tile. A particle starts from one
 * fragment, gathers more through AddFragment or AddFragments, and computes its bounds on demand by
 * mapping each fragment into measurement coordinates. The factories pass their arguments straight
 * to the constructors, and the separation types only hold a splitter's result and settings.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ClassifiedResult.Id;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;

namespace ClassifiedResult.Types.Particles
{
    /// <summary>
    /// A fragment's mask [row, column, 0] over its bounding box at (Left, Top) in its tile; non-default values are
    /// foreground.
    /// </summary>
    public class ParticleFragment<T> : IParticleFragment<T>, IContiguousPixelData<T> where T : struct
    {
        /// <summary>
        /// The lookup may lack an edge; TileBoundary treats a missing key as not touching that
        /// edge.
        /// </summary>
        private readonly Dictionary<PixelEdge, bool> _tileBoundaryLookup;

        /// <summary>
        /// Arrays are stored as given, not copied. The mask must be at least Height by Width by 1,
        /// since the indexer and IsForeground index it with these sizes.
        /// </summary>
        public ParticleFragment(TileId tileId, ParticleFragmentId fragmentId, int left, int top, int width, int height,
                                Dictionary<PixelEdge, bool> tileBoundaryLookup, T[,,] mask, byte[,,] bsePixels,
                                Point[] perimeter, int pixelCountIncludingInternalPorosity, double greensCount)
        {
            TileId = tileId;
            FragmentId = fragmentId;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            _tileBoundaryLookup = tileBoundaryLookup;
            Pixels = mask;
            BsePixels = bsePixels;
            Perimeter = perimeter;
            PixelCountIncludingInternalPorosity = pixelCountIncludingInternalPorosity;
            GreensCount = greensCount;
        }

        public ParticleFragmentId FragmentId { get; }

        public TileId TileId { get; }

        public int Left { get; }

        public int Top { get; }

        public int Width { get; }

        public int Height { get; }

        public T[,,] Pixels { get; }

        /// <summary>
        /// The mask is laid out as rows of exactly Width values starting at element 0, with no
        /// padding between rows.
        /// </summary>
        public int ScanlineStride => Width;

        public int TopLeftPixelOffset => 0;

        public byte[,,] BsePixels { get; }

        public Point[] Perimeter { get; }

        public int PixelCountIncludingInternalPorosity { get; }

        public double GreensCount { get; }

        public T this[int x, int y]
        {
            // The indexer takes (x, y) but the array is [row, column], hence the swap.
            get => Pixels[y, x, 0];
            set => Pixels[y, x, 0] = value;
        }

        public bool TileBoundary(PixelEdge direction)
        {
            return _tileBoundaryLookup.TryGetValue(direction, out var onBoundary) && onBoundary;
        }

        public bool ContainsPixelsOnAdjacentTile(ITileProvider tileProvider)
        {
            // A touched edge counts only if a tile lies across it. A fragment on the left edge of
            // a tile in the first column returns false for that edge, because GetNeighbour gives
            // null.
            return PixelEdgeFactory.Directions.Any(d => TileBoundary(d) && tileProvider.GetNeighbour(TileId, d) != null);
        }

        public IEnumerable<Point> GetEdgeCoordinates(PixelEdge direction)
        {
            // These edges belong to the bounding box, in fragment coordinates. Bottom falls to the
            // default branch.
            switch (direction)
            {
                case PixelEdge.Left:
                    return Enumerable.Range(0, Height).Select(y => new Point(0, y)).Where(IsForeground);
                case PixelEdge.Right:
                    return Enumerable.Range(0, Height).Select(y => new Point(Width - 1, y)).Where(IsForeground);
                case PixelEdge.Top:
                    return Enumerable.Range(0, Width).Select(x => new Point(x, 0)).Where(IsForeground);
                default:
                    return Enumerable.Range(0, Width).Select(x => new Point(x, Height - 1)).Where(IsForeground);
            }
        }

        /// <summary>
        /// Yields lazily, row by row, left to right.
        /// </summary>
        public IEnumerable<Point> GetForegroundPixelCoordinates()
        {
            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    if (IsForeground(new Point(x, y)))
                    {
                        yield return new Point(x, y);
                    }
                }
            }
        }

        public IEnumerable<Point> TransformParticleCoordinatesToTileCoordinates(IEnumerable<Point> particleCoordinates)
        {
            // This is a plain shift by the box's corner: fragment point (2, 3) with Left 100 and
            // Top 40 is tile point (102, 43).
            return particleCoordinates.Select(p => new Point(p.X + Left, p.Y + Top));
        }

        public IEnumerable<Point> TransformTileCoordinatesToParticleCoordinates(IEnumerable<Point> tileCoordinates)
        {
            return tileCoordinates.Select(p => new Point(p.X - Left, p.Y - Top));
        }

        public bool ContainsAny(IEnumerable<Point> particleCoordinates)
        {
            // Points outside the box count as background instead of throwing, because IsForeground
            // checks the range first.
            return particleCoordinates.Any(IsForeground);
        }

        public Rectangle BoundsInMeasurementCoordinates(ITileProvider tileProvider)
        {
            // Only the corner is transformed and Width and Height are kept. That holds for
            // providers whose transform is a pure shift, as GridDataSet's is.
            var topLeft = tileProvider.TransformTileCoordinatesToMeasurementCoordinates(TileId, new[] { new Point(Left, Top) }).First();
            return new Rectangle(topLeft, new Size(Width, Height));
        }

        private bool IsForeground(Point p)
        {
            // Background is default(T): for byte masks 0 is background and any value from 1 to 255
            // is foreground.
            return p.X >= 0 && p.Y >= 0 && p.X < Width && p.Y < Height
                   && !EqualityComparer<T>.Default.Equals(Pixels[p.Y, p.X, 0], default(T));
        }

        public void Dispose()
        {
        }
    }

    public class ParticleFragmentFactory<T> : IParticleFragmentFactory<T> where T : struct
    {
        public IParticleFragment<T> Create(TileId tileId, ParticleFragmentId fragmentId, int left, int top, int width, int height,
                                           Dictionary<PixelEdge, bool> tileBoundaryLookup, T[,,] mask, byte[,,] bsePixels,
                                           Point[] perimeter, int pixelCountIncludingInternalPorosity, double greensCount)
        {
            return new ParticleFragment<T>(tileId, fragmentId, left, top, width, height, tileBoundaryLookup, mask, bsePixels,
                                           perimeter, pixelCountIncludingInternalPorosity, greensCount);
        }
    }

    /// <summary>
    /// A particle made of fragments from one or more tiles; its bounds are the union of theirs in measurement
    /// coordinates.
    /// </summary>
    public class Particle<T> : IParticle<T> where T : struct
    {
        /// <summary>
        /// The list holds at least one fragment from construction on, and Bounds relies on this:
        /// Aggregate without a seed would throw on an empty list.
        /// </summary>
        private readonly List<IParticleFragment<T>> _fragments = new List<IParticleFragment<T>>();
        private readonly ITileProvider _tileProvider;

        public Particle(ParticleId id, IParticleFragment<T> fragment, ITileProvider tileProvider)
        {
            Id = id;
            _tileProvider = tileProvider;
            _fragments.Add(fragment);
        }

        public ParticleId Id { get; }

        public IReadOnlyCollection<IParticleFragment<T>> Data => _fragments;

        /// <summary>
        /// Each of these four properties recomputes Bounds over every fragment.
        /// </summary>
        public int Left => Bounds().Left;

        public int Top => Bounds().Top;

        public int Width => Bounds().Width;

        public int Height => Bounds().Height;

        public Rectangle Bounds()
        {
            // Example with 256-pixel tiles: a fragment in tile 0 at (250, 10) sized 6 by 5, and
            // one in tile 1 at (0, 12) sized 4 by 3 that maps to (256, 12), give the union (250,
            // 10, 10, 5).
            return _fragments.Select(f => f.BoundsInMeasurementCoordinates(_tileProvider)).Aggregate(Rectangle.Union);
        }

        public void AddFragment(IParticleFragment<T> fragment)
        {
            // Fragments are not checked for duplicates; the same fragment added twice appears
            // twice in Data.
            _fragments.Add(fragment);
        }

        public void AddFragments(IEnumerable<IParticleFragment<T>> fragments)
        {
            _fragments.AddRange(fragments.ToList());
        }
    }

    public class ParticleFactory<T> : IParticleFactory<T> where T : struct
    {
        public IParticle<T> CreateParticle(ParticleId id, IParticleFragment<T> fragment, int dataSetWidth, int dataSetHeight,
                                           ITileProvider tileProvider)
        {
            return new Particle<T>(id, fragment, tileProvider);
        }
    }

    public static class ParticleExtensions
    {
        /// <summary>
        /// Which edges of the tile a fragment touches, given its bounding box corners in tile coordinates
        /// (bottomRight one past the last pixel).
        /// </summary>
        public static Dictionary<PixelEdge, bool> CreateNewParticleBoundaryLookup(this ITile tile, Point topLeft, Point bottomRight)
        {
            // bottomRight is one past the last pixel, hence >=. In a 256 by 256 tile, topLeft (0,
            // 40) and bottomRight (30, 256) mark Left and Bottom true, and Top and Right false.
            return new Dictionary<PixelEdge, bool>
            {
                { PixelEdge.Left, topLeft.X <= 0 },
                { PixelEdge.Top, topLeft.Y <= 0 },
                { PixelEdge.Right, bottomRight.X >= tile.Width },
                { PixelEdge.Bottom, bottomRight.Y >= tile.Height }
            };
        }
    }

    /// <summary>
    /// The settings a splitter ran with.
    /// </summary>
    public class ParticlesSeparationParams
    {
        /// <summary>
        /// Stores the values and the dictionary as given; the dictionary is shared with the caller,
        /// not copied.
        /// </summary>
        public ParticlesSeparationParams(short upperBackgroundThreshold, short lowerBackgroundThreshold,
                                         int minimumParticleSizePixel, Dictionary<string, object> additionalParameters)
        {
            UpperBackgroundThreshold = upperBackgroundThreshold;
            LowerBackgroundThreshold = lowerBackgroundThreshold;
            MinimumParticleSizePixel = minimumParticleSizePixel;
            AdditionalParameters = additionalParameters;
        }

        public short UpperBackgroundThreshold { get; }

        public short LowerBackgroundThreshold { get; }

        public int MinimumParticleSizePixel { get; }

        public Dictionary<string, object> AdditionalParameters { get; }
    }

    public class ParticlesSeparationResult : IParticlesSeparationResult
    {
        public ParticlesSeparationResult(IList<IParticleFragment<byte>> particleFragments,
                                         ParticlesSeparationParams separationParams)
        {
            // The list is kept by reference, so later changes by the caller show through
            // ParticleFragments.
            ParticleFragments = particleFragments;
            SeparationParams = separationParams;
        }

        public IList<IParticleFragment<byte>> ParticleFragments { get; }

        public ParticlesSeparationParams SeparationParams { get; }
    }
}
