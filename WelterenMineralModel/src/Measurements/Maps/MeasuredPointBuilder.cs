/*
 * Produces the SQL that streams measured points linked to particles, optionally limited to
 * rectangles in global coordinates and optionally joined with their quantified elements, and turns
 * reader rows back into MeasuredPoint objects. The query's column order and the reader's column
 * indexes are coupled, with the element and concentration columns following at indexes 14 and 15.
 * Callers read the first row, then call GetMeasuredPointFromReader while its keepGoing output is
 * true, because each call moves the reader past all rows of one point.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Text;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.Measurements.Maps
{
    static class MeasuredPointBuilder
    {
        /// <summary>
        /// The element columns are appended after these fourteen, so a column added or moved here
        /// shifts the indexes the reader uses, including 14 and 15.
        /// </summary>
        const string SelectColumns =
@"
mp.Id,
mp.TileX,
mp.TileY,
mp.PositionX,       
mp.PositionY,                                                               
mp.RepresentedRegionBounds_MinX,       
mp.RepresentedRegionBounds_MaxX,       
mp.RepresentedRegionBounds_MinY,       
mp.RepresentedRegionBounds_MaxY,       
mp.RepresentedRegionMaskBitfieldLZ4,mp.RealTime,
mp.LiveTime,
mp.RawSpectrumId,
mp.IsLongAcquisition ";

        const string MeasuredPointBaseQuery =
    @"SELECT 
mp.Id,
mp.TileX,
mp.TileY,
mp.PositionX,       
mp.PositionY,                                                               
mp.RepresentedRegionBounds_MinX,       
mp.RepresentedRegionBounds_MaxX,       
mp.RepresentedRegionBounds_MinY,       
mp.RepresentedRegionBounds_MaxY,       
mp.RepresentedRegionMaskBitfieldLZ4,mp.RealTime,
mp.LiveTime,
mp.RawSpectrumId,
mp.IsLongAcquisition {0}
FROM MeasuredPoints mp
{1} ";

        /// <summary>
        /// Joins one bracketed condition per rectangle with OR, each testing the global coordinates
        /// with inclusive comparisons. A rectangle at (10, 20) of size 5 by 5 gives GlobalX from 10
        /// to 15 and GlobalY from 20 to 25. An empty sequence gives an empty string.
        /// </summary>
        static string GetRoiCollectionSql(IEnumerable<Rectangle> requestedRegions)
        {
            var roiSql = new StringBuilder(1024);

            // The flag keeps OR from being written before the first condition.
            bool first = true;
            foreach (var region in requestedRegions)
            {
                if (!first)
                    roiSql.Append(
@"
        OR
");
                first = false;
                roiSql.Append(string.Format(
@"        (
            mpg.GlobalX >= {0} AND 
            mpg.GlobalY >= {1} AND 
            mpg.GlobalX <= {2} AND 
            mpg.GlobalY <= {3}
        )", region.Left, region.Top, region.Right, region.Bottom));
            }
            return roiSql.ToString();
        }

        public static string GetMeasuredPointsQuery(ICollection<Rectangle> regionsToReclassify = null)
        {
            return GetMeasuredPointsQueryImpl(regionsToReclassify, false);
        }

        public static string GetMeasuredPointsQueryWithElements(ICollection<Rectangle> regionsToReclassify = null)
        {
            return GetMeasuredPointsQueryImpl(regionsToReclassify, true);
        }

        static string GetMeasuredPointsQueryImpl(ICollection<Rectangle> optionalRegionsToReclassify, bool includeElements)
        {
            string roiCollectionJoinSql;
            string roiCollectionSql;

            // A null or empty region list leaves out both the view join and the filter, so every
            // point linked to a particle is returned.
            if (optionalRegionsToReclassify != null && optionalRegionsToReclassify.Count > 0)
            {
                roiCollectionJoinSql = @"JOIN MeasuredPointGlobalView mpg on mpg.MeasuredPointId = mp.Id";
                roiCollectionSql = @"AND
(
" + GetRoiCollectionSql(optionalRegionsToReclassify) +
@"
)";
            }
            else
                roiCollectionSql = roiCollectionJoinSql = string.Empty;

            string quantifiedElementSelectClause;
            string quantifiedElementJoinClause;

            if (includeElements)
            {
                quantifiedElementSelectClause = @"
    ,ecr.Element
    ,ecr.Concentration
";
                // The left outer join keeps points with no element records; they appear once with
                // null element columns, while a point with several records spans consecutive rows,
                // one per element.
                quantifiedElementJoinClause = @"
LEFT OUTER JOIN 
    ElementalClassificationRecords ecr ON ecr.id = mp.id
";
            }
            else
            {
                quantifiedElementSelectClause = string.Empty;
                quantifiedElementJoinClause = string.Empty;
            }

            string query =
$@"
SELECT 
    {SelectColumns}
    {quantifiedElementSelectClause}
FROM 
    MeasuredPointParticleLookup mppl 
JOIN MeasuredPoints mp on mp.Id = mppl.MeasuredPOint_Id
{roiCollectionJoinSql}
{quantifiedElementJoinClause}
WHERE 
-- note the + symbol on this column is to hint to the DB query planner that it should not use any indexes for this join. 
-- this avoids a non-obvious side-issue where the query plan ends up doing a table scan on the MPPL
-- table and then joining onto the other tables, resulting in a weird row-ordering of the resulting data.
-- Since we REALLY want the data returned in the same order as acquisition, AND we want to avoid having
-- a temporary table for sorting created, we sidestep that here
	+mppl.Particle_Id is not null
{roiCollectionSql}
-- and really enforce that we want the ordering by the original acquisition order.
-- The use of the 'rowid' SQLite column ends up costing nothing for the entire-acquisition query.
-- Uncertain if the ROI query does the same but we still need that row ordering in the results.
order by mp.rowid
;";

            return query;
        }

        /// <summary>
        /// Expects the reader to be on the first row of a point. With elements, it adds one
        /// quantified element per row and reads on while the Id stays the same, returning with the
        /// reader on the next point's first row, or with keepGoing false at the end.
        /// </summary>
        public static MeasuredPoint GetMeasuredPointFromReader(IDataReader reader, bool includeElements, out bool keepGoing)
        {
            var id = reader.GetGuid(0);
            var positionX = reader.GetInt32(1);
            var positionY = reader.GetInt32(2);
            var tileX = reader.GetInt32(3);
            var tileY = reader.GetInt32(4);
            var boundsMinX = reader.GetInt32(5);
            var boundsMaxX = reader.GetInt32(6);
            var boundsMinY = reader.GetInt32(7);
            var boundsMaxY = reader.GetInt32(8);

            byte[] mask;
            // A DBNull mask column becomes a null encoded mask.
            if (DBNull.Value.Equals(reader[9]))
            {
                mask = null;
            }
            else
            {
                mask = (byte[])reader[9];
            }

            var realTime = reader.GetDouble(10);
            var liveTime = reader.GetDouble(11);
            var emsSpectrumId = reader.GetInt32(12);
            var isLongAcquisition = reader.GetBoolean(13);

            var boundsLocation = new Point(boundsMinX, boundsMinY);
            // Min and max bounds become location and size, so MinX 10 and MaxX 14 give X 10 and
            // width 4.
            var boundsSize = new Size(boundsMaxX - boundsMinX, boundsMaxY - boundsMinY);
            // The query selects no tile set: the points are those of the measurement the connection is on.
            var measuredPoint = MeasuredPoint.CreateExistingWithEncodedMask(id, Guid.Empty, new Point(positionX, positionY), new Point(tileX, tileY),
                new Rectangle(boundsLocation, boundsSize),
                mask,
                null, emsSpectrumId, liveTime, realTime, isLongAcquisition);

            // A null in either element column means the row has no element record to add, so the
            // reader just advances.
            if (includeElements && !reader.IsDBNull(14) && !reader.IsDBNull(15))
            {
                do
                {
                    int emsX = reader.GetInt32(14);
                    double concentration = reader.GetDouble(15);
                    measuredPoint.QuantifiedElements.Add(new QuantifiedElement(measuredPoint, emsX, concentration));
                    keepGoing = reader.Read();
                    if (!keepGoing)
                        break;
                } while (id == reader.GetGuid(0));
            }
            else
                keepGoing = reader.Read();

            return measuredPoint;
        }

    }

   
}
