using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace WelterenMineralModel.Measurements.Maps
{
    public class MeasuredPointsInEdgeParticleFilter
    {
        public static TimeSpan ElementPyramidTime { get; set; }

        static ConcurrentBag<TimeSpan> TimeSpentProcessing = new ConcurrentBag<TimeSpan>();
        /// <summary>
        /// Sums a snapshot of the bag, so concurrent additions during the loop do not disturb the
        /// total.
        /// </summary>
        public static TimeSpan GetTotalExtraProcessingTime()
        {
            var items = TimeSpentProcessing.ToArray();
            var result = TimeSpan.Zero;
            foreach (var item in items)
            {
                result += item;
            }
            return result;
        }
    }

    // Collects a list of all measured points from a mineral map [either the full set of points or, optionally, just those inside a region-of-interest].
    // This class operates in one of two different modes:
    //      (1) with quantified elements included for particle classification, or
    //      (2) without quantified elements.

    // Because mineral maps can be very large [containing tens of millions of points], this is a *potentially* slow and expensive operation.
    // By default, this class will load only the MeasuredPoint table, for points taken from inside a particle.
    // This happens within a single streaming raw SQL query on the DB.
    // If quantified elements are to be included, the records in the ElementalClassificationRecords table are joined into that same query.
    public class PixelCollection : IReadOnlyCollectionLong<IMeasuredPointBounds>
    {
        private readonly Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements.IMeasurementDataSource _dataSource;
        private readonly IXRayDbContext _dbContext;
        private readonly bool _loadQuantifiedElements;
        private readonly IStitchInformation _stitchInformation;
        private readonly ICollection<Rectangle> _regionsToReclassify;

        public PixelCollection(Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements.IMeasurementDataSource dataSource, IXRayDbContext dbContext, IStitchInformation stitchInformation, bool loadQuantifiedElements, ICollection<Rectangle> regionsToReclassify = null)
        {
            _dataSource = dataSource;
            _dbContext = dbContext;
            _loadQuantifiedElements = loadQuantifiedElements;
            _stitchInformation = stitchInformation;
            _regionsToReclassify = regionsToReclassify;
        }

        /// <summary>
        /// Each enumeration runs a new query on the shared connection, opening it if it is closed.
        /// </summary>
        public IEnumerator<IMeasuredPointBounds> GetEnumerator()
        {
            if (_loadQuantifiedElements)
                return GetEnumeratorWithQuantifiedElements(_regionsToReclassify);
            else
                return GetRawSqlEnumerator(_regionsToReclassify);
        }

        private IEnumerator<IMeasuredPointBounds> GetRawSqlEnumerator(ICollection<Rectangle> regionsToReclassify = null)
        {
            using (var command = _dbContext.DbConnection.CreateCommand())
            {
                if (_dbContext.DbConnection.State == ConnectionState.Closed) _dbContext.DbConnection.Open();

                command.CommandText = MeasuredPointBuilder.GetMeasuredPointsQuery(regionsToReclassify);
                using (var reader = command.ExecuteReader())
                {
                    bool keepGoing = reader.Read();
                    while (keepGoing)
                    {
                        // The builder reads ahead and reports through keepGoing whether the reader
                        // still has a row, so the loop must not call Read itself.
                        var mp = MeasuredPointBuilder.GetMeasuredPointFromReader(reader, false, out keepGoing);

                        yield return new MeasuredPointAndBounds(mp, _stitchInformation);
                    }
                }
            }
        }

        private IEnumerator<IMeasuredPointBounds> GetEnumeratorWithQuantifiedElements(ICollection<Rectangle> _regionsToReclassify)
        {
            using (var command = _dbContext.DbConnection.CreateCommand())
            {
                if (_dbContext.DbConnection.State == ConnectionState.Closed) _dbContext.DbConnection.Open();

                command.CommandText = MeasuredPointBuilder.GetMeasuredPointsQueryWithElements(_regionsToReclassify);
                using (var reader = command.ExecuteReader())
                {
                    bool keepGoing = reader.Read();
                    while (keepGoing)
                    {
                        var mp = MeasuredPointBuilder.GetMeasuredPointFromReader(reader, true, out keepGoing);

                        yield return new MeasuredPointAndBounds(mp, _stitchInformation);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Clamped to int.MaxValue, because maps can hold more points than an int can count.
        /// </summary>
        public int Count
        {
            get
            {
                var l = LongCount;
                return l <= int.MaxValue ? (int)l : int.MaxValue;
            }
        }

        /// <summary>
        /// Uses the recorded X-rayed pixel count when known, otherwise the stitched image area as
        /// an upper bound. This does not count query rows and ignores any region filter.
        /// </summary>
        public long LongCount
        {
            get
            {
                // Throws if the data source's tile set is not in the database.
                var tileSet = _dbContext.TileSets.First(mp => mp.Id == _dataSource.TileSetId);
                var numPoints = tileSet.NumPixelsXrayedKnown ? tileSet.PixelsXrayed : ((long)_stitchInformation.StitchedImageSize.Width * _stitchInformation.StitchedImageSize.Height);
                return numPoints;
            }
        }
    }
}
