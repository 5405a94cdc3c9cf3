/*
 * Finds dark, pore-like pixels inside particle fragments in a backscatter image pyramid and saves
 * them to a measurement database. FindPorosityInParticles loads the pyramid once and groups every
 * fragment by the tile that holds its top-left corner. Each group is handled on its own: the tile
 * is read, fragments are walked from smallest to largest bounding box, and BuildPorosityMask marks
 * the pixels below the threshold that lie inside the particle outline. A pixelProcessed grid,
 * shared by the fragments of one tile, lets only one fragment claim each pixel. Results are
 * attached to their fragments and returned; SaveToDb is a separate call that writes them.
 */
namespace WelterenMineralModel.Reporting
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models;
    using Rendario.Applications.WelterenMineral.BasicTypes;
    using Rendario.Applications.WelterenMineral.Database;
    using Rendario.Applications.WelterenMineral.ProcessingTypes;
    using Rendario.Applications.WelterenMineral.Utils;
    using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
    using WelterenMineralModel.Classification.Pyramids;
    using WelterenMineralModel.Classification.Pyramids.RawAccess;
    using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
    using Rendario.Applications.WelterenMineral.Report.Query.Common;
    using Rendario.Applications.WelterenMineral.Utils.Geometry;
    using Welteren.Report.Types;

    /// <summary>
    /// Service providing functions relating to porosity measurements.
    /// </summary>
    public class PorosityService : IPorosityService
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
        private sealed class BseTile : IDisposable
        {
            public BseTile(BsePyramidData bsePyramidData, Point tileId)
            {
                // Reads the tile at level index Levels - 1, so with a 5-level pyramid the tile
                // comes from level 4.
                Bse = bsePyramidData.BsePyramidRawAccess.GetTileData(tileId.X, tileId.Y, (bsePyramidData.PyramidInfo.Levels - 1));
                LockedBitmap = LockedBitmap.CreateReadonly(Bse);
            }

            public Bitmap Bse { get; }

            public LockedBitmap LockedBitmap { get; }

            /// <inheritdoc/>
            public void Dispose()
            {
                // The locked view is released before the bitmap it wraps. Each release sits in its
                // own try, so an exception from the first still lets the second run; exceptions
                // from either are discarded.
                try
                {
                    LockedBitmap.Dispose();
                }
                catch (Exception)
                {
                }

                try
                {
                    Bse.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Used only by SaveToDb to open the measurement database.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        private readonly IXRayDbContextFactoryFactory _xrayDbFactoryFactory;

        /// <summary>
        /// Reads pyramid metadata, such as the level count, from the folder that PathToBsePyramid
        /// builds.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        private readonly IPyramidInfoLoader _pyramidInfoLoader;

        /// <summary>
        /// Builds the tile reader for that metadata.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        private readonly IRawPyramidAccessFactory _rawPyramidAccessFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="PorosityService"/> class.
        /// </summary>
        /// <param name="xrayDbFactoryFactory">Factory factory for the database.</param>
        /// <param name="pyramidInfoLoader">Loader for pyramid info.</param>
        /// <param name="rawPyramidAccessFactory">Factory for pyramid data access.</param>
        public PorosityService(
            IXRayDbContextFactoryFactory xrayDbFactoryFactory,
            IPyramidInfoLoader pyramidInfoLoader,
            IRawPyramidAccessFactory rawPyramidAccessFactory)
        {
            _xrayDbFactoryFactory = xrayDbFactoryFactory;
            _pyramidInfoLoader = pyramidInfoLoader;
            _rawPyramidAccessFactory = rawPyramidAccessFactory;
        }

        /// <summary>
        /// Returns null when no pixel of the fragment qualified as porosity. Otherwise it wraps the
        /// mask and also stores it on the fragment through SetPorosity, so the input fragment is
        /// changed as a side effect.
        /// </summary>
        private ParticleFragmentPorosity FindPorosityInParticleFragment(
            ParticleFragment particleFragment,
            PorositySettings porosityThreshold,
            LockedBitmap lockedBitmap,
            Point bseTileGlobalBounds,
            bool[,] pixelProcessed)
        {
            byte[,,] porosityMask = BuildPorosityMask(particleFragment, porosityThreshold, lockedBitmap, bseTileGlobalBounds, pixelProcessed);
            if (porosityMask == null)
            {
                return null;
            }

            var porosity = new ParticleFragmentPorosity(particleFragment, porosityMask);
            particleFragment.SetPorosity(porosity);

            return porosity;
        }

        /// <summary>
        /// Unified path to the BSE pyramid
        /// </summary>
        /// <param name="dataSource">The measurement data source.</param>
        /// <returns>Path to BSE pyramid</returns>
        private static string PathToBsePyramid(IMeasurementDataSource dataSource)
        {
            // Gives DataFolder/<processed folder prefix>-results/<BSE layer folder name>; the
            // middle segment joins the data source's prefix with the fixed suffix from
            // GetProcessedFolderIdentifier.
            return Path.Combine(dataSource.DataFolder, dataSource.GetProcessedFolderPrefix() + GetProcessedFolderIdentifier(), TextureLayer.Bse.FolderName);
        }

        /// <summary>
        /// Gets the processed folder identifier.
        /// </summary>
        /// <returns>The processed folder identifier</returns>
        private static string GetProcessedFolderIdentifier()
        {
            // Always yields the fixed text "-results".
            return string.Format("-{0}", "results");
        }

        /// <summary>
        /// Loads the metadata and creates one raw reader, whose tile size is then cached; the
        /// result is shared by all tile workers in FindPorosityInParticles.
        /// </summary>
        private BsePyramidData LoadBsePyramidData(IMeasurementDataSource dataSource)
        {
            string pathToBsePyramid = PathToBsePyramid(dataSource);
            IPyramidInfo pyramidInfo = _pyramidInfoLoader.LoadFromPath(pathToBsePyramid);
            IRawPyramidAccess bsePyramidRawAccess = _rawPyramidAccessFactory.Create(pyramidInfo);
            Size bsePyramidTileSize = bsePyramidRawAccess.TileSize;

            var bsePyramidData = new BsePyramidData
            {
                PyramidInfo = pyramidInfo,
                BsePyramidRawAccess = bsePyramidRawAccess,
                BsePyramidTileSize = bsePyramidTileSize
            };
            return bsePyramidData;
        }

        /// <summary>
        /// Orders fragments by bounding-box area, smallest first, because Compare compares the
        /// first score with the second.
        /// </summary>
        private sealed class ParticleFragmentSizeComparer : IComparer<ParticleFragment>
        {
            public int Compare(ParticleFragment o1, ParticleFragment o2)
            {
                long scoreO1 = GetScore(o1);
                long scoreO2 = GetScore(o2);
                return scoreO1.CompareTo(scoreO2);
            }

            private static long GetScore(ParticleFragment pf)
            {
                // The width is cast to long before multiplying so large bounds do not overflow
                // int: 50000 by 50000 gives 2,500,000,000, which is above int.MaxValue.
                return (long)pf.GlobalBounds.Width * pf.GlobalBounds.Height;
            }
        }

        /// <summary>
        /// Gets global bounds tuple for a tile id tuple
        /// </summary>
        /// <param name="bsePyramid">the data structure of the BSE pyramid</param>
        /// <param name="tileId">the which contains the X and Y for the location of the tile i the pyramid</param>
        /// <returns>a tuple with (X, Y) which is the global coordinates for the top left corner of this tile</returns>
        private static Point GetGlobalLocationForTileId(BsePyramidData bsePyramid, Point tileId)
        {
            // With tiles of 512 by 512, tile (2, 1) starts at global pixel (1024, 512).
            return new Point(tileId.X * bsePyramid.BsePyramidTileSize.Width, tileId.Y * bsePyramid.BsePyramidTileSize.Height);
        }

        /// <summary>
        /// Finds all the 'porosity fragments' for a given set of particles and the porosity settings to use to search for cavities in BSE
        /// </summary>
        /// <param name="measurementDataSource">the measurement to look up the BSE images in</param>
        /// <param name="particles">the particles (which contains fragments) to search for porosity on</param>
        /// <param name="porosityThreshold">the porosity settings to use in detecting porosity in BSE</param>
        /// <returns>a readonly collection of the found porosity fragments</returns>
        public IReadOnlyCollection<ParticleFragmentPorosity> FindPorosityInParticles(IMeasurementDataSource measurementDataSource, ICollection<Particle> particles, PorositySettings porosityThreshold)
        {
            // Loaded once per call; only tile data is read inside the per-tile work.
            BsePyramidData bsePyramid = LoadBsePyramidData(measurementDataSource);

            var results = new ConcurrentBag<ParticleFragmentPorosity>();
            // Fragments are grouped by the tile holding the top-left corner of their bounding box,
            // and each group becomes one unit of work. The pixelProcessed grid and tile bitmap
            // below therefore belong to one group only.
            particles
                .SelectMany(p => p.ParticleFragments)
                .GroupBy(pf => GetTileForParticleFragment(pf, bsePyramid.BsePyramidTileSize))
                .ToDictionary(o => o.Key, o => o.ToList())
                .RunForEachInParallelInReleaseModeButSequentiallyInDebugMode(
                tile =>
                {
                    Point bseTileGlobalBounds = GetGlobalLocationForTileId(bsePyramid, tile.Key);
                    // Indexed [row, column] in tile-local pixels and starts all false for each
                    // tile; it stops two fragments of the same tile from both claiming a pixel.
                    bool[,] pixelProcessed = new bool[bsePyramid.BsePyramidTileSize.Height, bsePyramid.BsePyramidTileSize.Width];

                    List<ParticleFragment> particleFragmentsBiggerOrSmaller = tile.Value;
                    // Sorting smallest first means a smaller fragment claims shared pixels before
                    // any larger fragment whose bounds overlap it, and those pixels are then
                    // skipped for the larger one.
                    particleFragmentsBiggerOrSmaller.Sort(new ParticleFragmentSizeComparer());
                    using (BseTile bseTile = new BseTile(bsePyramid, tile.Key))
                    {
                        foreach (ParticleFragment pf in particleFragmentsBiggerOrSmaller)
                        {
                            // Fragments of one tile are processed one after another in sorted
                            // order, since pixelProcessed is updated in place.
                            ParticleFragmentPorosity porosity = FindPorosityInParticleFragment(pf, porosityThreshold, bseTile.LockedBitmap, bseTileGlobalBounds, pixelProcessed);
                            if (porosity != null)
                            {
                                // A ConcurrentBag is used because different tiles may add results
                                // at the same time; its enumeration order is not tied to tile or
                                // fragment order.
                                results.Add(porosity);
                            }
                        }
                    }
                });

            return results;
        }

        /// <summary>
        /// Saves the found porosity locations to the database
        /// </summary>
        /// <param name="dataDirectory">the directory where there is a metadata db where the porosity will be saved to (and where any existing porosity for this acquisiton will be deleted)</param>
        /// <param name="porosityFragments">the porosity fragments to save</param>
        public void SaveToDb(string dataDirectory, IEnumerable<ParticleFragmentPorosity> porosityFragments)
        {
            // Results come from an unordered bag, so they are put into database order first.
            List<ParticleFragmentPorosity> list = ParticleFragmentPorosity.SortIntoDatabaseOrder(porosityFragments);
            // Opens the metadata database in the data directory for writing, and the connection is
            // disposed when the save returns or throws. SavePorosityAndDeleteExisting replaces any
            // porosity already stored there.
            using (IXRayDbContext xrayDb = _xrayDbFactoryFactory.CreateFactoryForEmptyMeasurementDb(dataDirectory, null).Connect(DbConnectMode.WriteReadData))
            {
                xrayDb.SavePorosityAndDeleteExisting(list);
            }
        }

        /// <summary>
        /// Builds a height by width by 1 byte mask over the fragment's global bounds, in which 255
        /// marks a pore pixel and 0 anything else; returns null if no pixel qualified. A pixel
        /// qualifies when no earlier fragment in the tile claimed it, its tile value is below the
        /// threshold, and it lies inside the particle outline.
        /// </summary>
        private static byte[,,] BuildPorosityMask(ParticleFragment pf, PorositySettings porosityThreshold, LockedBitmap bseTile, Point bseTileGlobalBounds, bool[,] pixelProcessed)
        {
            PointF[] exterior;
            PointF[] interior = pf.Particle.PropertyData.ConvexHull.ToPointFArray();
            // Analytical samples must lie inside both the convex hull and the perimeter. Mineral
            // samples use the hull alone and reuse the same array, so the reference check below
            // can skip the second polygon test.
            switch (porosityThreshold.SampleType)
            {
                case SampleType.Analytical:
                    {
                        exterior = pf.Particle.PropertyData.Perimeter.ToPointFArray();
                        break;
                    }
                case SampleType.Mineral:
                    {
                        exterior = interior;
                        break;
                    }
                // Any other sample type stops the whole search with an exception.
                default:
                    {
                        throw new NotImplementedException(string.Format("The calculation of the porosity does not define the exterior parameter for type {0}", porosityThreshold.SampleType));
                    }
            }

            int pfHeight = pf.GlobalBounds.Height;
            int pfWidth = pf.GlobalBounds.Width;
            // Left null until the first qualifying pixel, so fragments without porosity allocate
            // nothing.
            byte[,,] porosityMask = null;
            //in order to speed up point checking against we use index (pointer) into
            //the pixel data with some help from this function, as opposed to using point
            //local variables for sampling pixel data
            PointF point = new PointF(0.0f, 0.0f);
            for (int y = 0; y < pfHeight; y++)
             {
                int globalY = y + pf.GlobalBounds.Top;
                // Example: bounds top 700 in a tile starting at global Y 512 gives tile-local row
                // 188 for y = 0.
                int tileLocalY = globalY - bseTileGlobalBounds.Y;

                int globalX = pf.GlobalBounds.Left;
                int tileLocalX = globalX - bseTileGlobalBounds.X;
                // The sample offset is computed once per row from tile-local coordinates, then
                // stepped by one with each column instead of being recomputed.
                int pixelSampleOffset = bseTile.PixelOffset(tileLocalX, tileLocalY);
                for (int x = 0; x < pfWidth; x++, tileLocalX++, globalX++, pixelSampleOffset++)
                {
                    // A pixel already claimed by a smaller fragment of this tile stays with that
                    // fragment.
                    if (pixelProcessed[tileLocalY, tileLocalX])
                    {
                        continue;
                    }

                    // Only pixels strictly darker than the threshold count: with a threshold of
                    // 40, a value of 39 passes and 40 is skipped.
                    if (bseTile.GetPixelIndex(pixelSampleOffset) >= porosityThreshold.Threshold)
                    {
                        continue;
                    }

                    point.X = globalX;
                    point.Y = globalY;

                    // Polygon tests use global pixel coordinates, matching the hull and perimeter
                    // points.
                    if (!interior.IsPointInPolygon(point))
                    {
                        continue;
                    }

                    byte porosityVal;
                    // Reference equality, which is true only in the Mineral case, where exterior
                    // was set to the same array.
                    if (interior == exterior)
                    {
                        porosityVal = 255;
                    }
                    else
                    {
                        if (!exterior.IsPointInPolygon(point))
                        {
                            continue;
                        }

                        porosityVal = 255;
                    }

                    // A pixel is claimed only after all tests pass, so pixels rejected here stay
                    // available to larger fragments later in the loop.
                    pixelProcessed[tileLocalY, tileLocalX] = true;
                    if (porosityMask == null)
                    {
                        porosityMask = new byte[pfHeight, pfWidth, 1];
                    }

                    porosityMask[y, x, 0] = porosityVal;
                }
            }

            // Null means the fragment produced no porosity and is left out of the results.
            return porosityMask;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "Reviewed")]
        private static Point GetTileForParticleFragment(ParticleFragment fragment, Size tileSize)
        {
            Rectangle fragmentBounds = fragment.GlobalBounds;

            // Integer division picks the tile holding the top-left corner: with 512-pixel tiles, X
            // 1030 and Y 700 give tile (2, 1). Only that corner decides the tile.
            int tileX = fragmentBounds.X / tileSize.Width;
            int tileY = fragmentBounds.Y / tileSize.Height;

            return new Point(tileX, tileY);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not useful requirement. Internal types.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
        private sealed class BsePyramidData
        {
            /// <summary>
            /// Set once in LoadBsePyramidData and only read afterwards.
            /// </summary>
            public IPyramidInfo PyramidInfo { get; set; }

            public IRawPyramidAccess BsePyramidRawAccess { get; set; }

            public Size BsePyramidTileSize { get; set; }
        }
    }
}
