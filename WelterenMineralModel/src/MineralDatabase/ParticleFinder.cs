/*
 * Resolves a feature id to where it sits in the image pyramid and, where known, on the stage. A
 * string id is parsed first, and then one database context is opened per lookup. Particles,
 * grains, acquisition tiles and measured points are queried in turn, and the first table that
 * holds the id supplies the pixel bounds and any stage centroid. Each per-table search reports a
 * miss as GuidNotFound, which moves the lookup on to the next table.
 */
using Welteren.Math;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Geometry;

namespace WelterenMineralModel.MineralDatabase
{
    public class ParticleFinder
    {
        /// <summary>
        /// Callers of FindFeature never receive GuidNotFound, because it only marks a per-table
        /// miss inside the search loop; a lookup that fails everywhere comes back as GuidInvalid.
        /// </summary>
        public enum SearchResult
        {
            Success,
            GuidInvalid,
            GuidNotFound
        }

        public class FeatureResult
        {
            public SearchResult SearchStatus { get; }
            public Guid Id { get; }
            public Rectangle LocationInPyramidPixels { get; }
            /// <summary>
            /// Integer division rounds the centre down on odd sizes, e.g. X=10 and Width=5 give 10
            /// + 2 = 12; an empty rectangle yields (0,0).
            /// </summary>
            public Point CentroidInPyramidPixels => new Point(LocationInPyramidPixels.X + LocationInPyramidPixels.Width / 2, LocationInPyramidPixels.Y + LocationInPyramidPixels.Height / 2);
            /// <summary>
            /// This is null for tile and measured-point results and a default PointDouble for
            /// GuidInvalid or GuidNotFound results, so callers must not assume it holds a real
            /// position.
            /// </summary>
            public PointDouble StageCoordinates { get; }

            internal FeatureResult(SearchResult searchStatus, Guid id, Rectangle locationInPyramidPixels, PointDouble stageCoordinates)
            {
                SearchStatus = searchStatus;
                Id = id;
                LocationInPyramidPixels = locationInPyramidPixels;
                StageCoordinates = stageCoordinates;
            }

            /// <summary>
            /// The caller's id is discarded here, so a GuidInvalid result always carries
            /// Guid.Empty.
            /// </summary>
            internal static FeatureResult CreateGuidInvalid() => new FeatureResult(SearchResult.GuidInvalid, Guid.Empty, Rectangle.Empty, new PointDouble());

            /// <summary>
            /// Unlike CreateGuidInvalid, this keeps the searched id; the empty bounds are ignored
            /// because FindFeature moves on to the next table.
            /// </summary>
            internal static FeatureResult CreateGuidNotFound(Guid id) => new FeatureResult(SearchResult.GuidNotFound, id, Rectangle.Empty, new PointDouble());
        }

        /// <summary>
        /// Searched in this order; the first table that holds the id wins.
        /// </summary>
        private static readonly IEnumerable<Func<Guid, IXRayDbContext, FeatureResult>> SearchFunctions = new List<Func<Guid, IXRayDbContext, FeatureResult>>()
        {
            FindParticleBounds,
            FindGrainBounds,
            FindAcquisitionTile,
            FindMeasuredPoint
        };

        private readonly IXRayDbContextFactory _contextFactory;

        public ParticleFinder(IXRayDbContextFactory contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// A string that cannot be parsed yields GuidInvalid without opening a database connection.
        /// </summary>
        public FeatureResult FindFeature(string guidAsString)
        {
            if (!ConvertGuidString(guidAsString, out var id))
            {
                return FeatureResult.CreateGuidInvalid();
            }

            return FindFeature(id);
        }

        public FeatureResult FindFeature(Guid id)
        {
            // The context is disposed on every exit path, including the early return of a
            // successful result.
            using (var context = _contextFactory.Connect())
            {
                foreach (var searchFunction in SearchFunctions)
                {
                    // Each search function returns a result object rather than null on a miss, so
                    // the status check below is enough to decide whether to continue.
                    var result = searchFunction(id, context);

                    if (result.SearchStatus != SearchResult.GuidNotFound)
                    {
                        return result;
                    }
                }
            }

            // An id that parses but matches nothing is still reported as GuidInvalid, not
            // GuidNotFound.
            return FeatureResult.CreateGuidInvalid();
        }

        /// <summary>
        /// On failure the out id is left as Guid.Empty by Guid.TryParse, so callers should rely on
        /// the return value only.
        /// </summary>
        public static bool ConvertGuidString(string guidAsString, out Guid id)
        {
            // The SQL-ready hex form is tried before the standard GUID formats.
            if (DatabaseGuidFactory.TryParseHexSqlReady(guidAsString, out id))
            {
                return true;
            }

            if (Guid.TryParse(guidAsString, out id))
            {
                return true;
            }

            return false;
        }

        private static FeatureResult FindParticleBounds(Guid id, IXRayDbContext context)
        {
            // Find looks the id up by primary key and returns null when no particle has it.
            var particle = context.ParticlesWithBackground.Find(id);

            if (particle == null)
            {
                return FeatureResult.CreateGuidNotFound(id);
            }

            return new FeatureResult(SearchResult.Success, id, particle.RegionBounds, particle.PropertyData.StageCentroid);
        }

        private static FeatureResult FindGrainBounds(Guid id, IXRayDbContext context)
        {
            var grain = context.GrainsWithBackground.Find(id);

            if (grain == null)
            {
                return FeatureResult.CreateGuidNotFound(id);
            }

            return new FeatureResult(SearchResult.Success, id, grain.RegionBounds, grain.PropertyData.StageCentroid);
        }

        private static FeatureResult FindAcquisitionTile(Guid id, IXRayDbContext context)
        {
            // Tiles are queried with a filter rather than Find, and a missing tile yields null
            // from FirstOrDefault.
            var at = context.AcquisitionTiles.Where(t => t.Id == id).FirstOrDefault();

            if (at == null)
            {
                return FeatureResult.CreateGuidNotFound(id);
            }

            // Tiles carry no stage centroid, so stage coordinates are null.
            return new FeatureResult(SearchResult.Success, id, at.Bounds, null);
        }

        private static FeatureResult FindMeasuredPoint(Guid id, IXRayDbContext context)
        {
            var measuredPoint = context.MeasuredPoints;
            var measuredPointGlobalPosition = context.MeasurementPointGlobalPosition;
            // Only points that have a global position row match, because this is an inner join.
            var res = measuredPoint
                .Join(measuredPointGlobalPosition, mp => mp.Id, mpgp => mpgp.MeasuredPointId,
                    (mp, mpgp) => new { MeasuredPoint = mp, MeasuredPointGlobalPosition = mpgp })
                .Where(compoundMeasurePoint =>
                    compoundMeasurePoint.MeasuredPoint.Id == id)
                .FirstOrDefault();

            if (res == null)
            {
                return FeatureResult.CreateGuidNotFound(id);
            }

            // The bounds come from the joined global-position row rather than from the measured
            // point itself.
            return new FeatureResult(SearchResult.Success, id,res.MeasuredPointGlobalPosition.GlobalBounds, null);

        }
    }
}
