using System;
using System.Collections.Generic;
using System.Drawing;
using ClassifiedResult.BasicMeasurements;
using ClassifiedResult.Id;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Types;

namespace ClassifiedResult.Interface.Particles
{
    /// <summary>
    /// The part of a particle that lies in one tile: a mask over its bounding box (in tile coordinates), the BSE
    /// pixels under it and its outline.
    /// </summary>
    public interface IParticleFragment<T> : IBasicMeasurements where T : struct
    {
        ParticleFragmentId FragmentId { get; }

        TileId TileId { get; }

        int Left { get; }

        int Top { get; }

        int Width { get; }

        int Height { get; }

        /// <summary>
        /// Mask value at (x, y) of the fragment.
        /// </summary>
        T this[int x, int y] { get; }

        byte[,,] BsePixels { get; }

        Point[] Perimeter { get; }

        /// <summary>
        /// True when the fragment touches the given edge of its tile.
        /// </summary>
        bool TileBoundary(PixelEdge direction);

        /// <summary>
        /// True when the fragment touches an edge of its tile that has a neighbouring tile.
        /// </summary>
        bool ContainsPixelsOnAdjacentTile(ITileProvider tileProvider);

        /// <summary>
        /// Foreground pixels (fragment coordinates) on the given edge of the fragment's bounding box.
        /// </summary>
        IEnumerable<Point> GetEdgeCoordinates(PixelEdge direction);

        IEnumerable<Point> GetForegroundPixelCoordinates();

        IEnumerable<Point> TransformParticleCoordinatesToTileCoordinates(IEnumerable<Point> particleCoordinates);

        IEnumerable<Point> TransformTileCoordinatesToParticleCoordinates(IEnumerable<Point> tileCoordinates);

        /// <summary>
        /// True when any of the points (fragment coordinates) is a foreground pixel of the fragment.
        /// </summary>
        bool ContainsAny(IEnumerable<Point> particleCoordinates);

        Rectangle BoundsInMeasurementCoordinates(ITileProvider tileProvider);
    }

    /// <summary>
    /// A particle: the fragments of it found in one or more tiles.
    /// </summary>
    public interface IParticle<T> where T : struct
    {
        ParticleId Id { get; }

        IReadOnlyCollection<IParticleFragment<T>> Data { get; }

        int Left { get; }

        int Top { get; }

        int Width { get; }

        int Height { get; }

        /// <summary>
        /// Bounds in measurement coordinates.
        /// </summary>
        Rectangle Bounds();

        void AddFragment(IParticleFragment<T> fragment);

        void AddFragments(IEnumerable<IParticleFragment<T>> fragments);
    }

    public interface IParticleFactory<T> where T : struct
    {
        IParticle<T> CreateParticle(ParticleId id, IParticleFragment<T> fragment, int dataSetWidth, int dataSetHeight,
                                    ITileProvider tileProvider);
    }

    public interface IParticleFragmentFactory<T> where T : struct
    {
        IParticleFragment<T> Create(TileId tileId, ParticleFragmentId fragmentId, int left, int top, int width, int height,
                                    Dictionary<PixelEdge, bool> tileBoundaryLookup, T[,,] mask, byte[,,] bsePixels,
                                    Point[] perimeter, int pixelCountIncludingInternalPorosity, double greensCount);
    }

    public interface IParticleCollection
    {
        IReadOnlyList<IParticle<byte>> Particles { get; }
    }

    /// <summary>
    /// The fragments a splitter found in a tile.
    /// </summary>
    public interface IParticlesSeparationResult
    {
        IList<IParticleFragment<byte>> ParticleFragments { get; }
    }

    /// <summary>
    /// The timed step images of one splitter run.
    /// </summary>
    public interface IParticleSplittingTestResults
    {
        List<IParticleSplittingStepResult> StepResults { get; }

        TimeSpan TotalProcessingTime { get; set; }

        void SaveResults(string destinationDirectory);

        void AddResult(string processName, TimeSpan timeItTook, Emgu.CV.Mat resultingImage);
    }

    public interface IParticleSplittingStepResult
    {
        void SaveResultImage(string destinationDirectory);
    }

    /// <summary>
    /// The particle splitters <c>ParticleSplitterFactory</c> creates.
    /// </summary>
    public enum ParticleSplitterAlgorithm
    {
        Old,
        New,
        MLA
    }
}
