/*
 * Reads pixel classification rows from an X-ray database one page at a time and turns each row
 * into a PixelClassification; it also reports the count rate range. The paging query joins each
 * classification to its measured point by id and puts the mask column name into the SQL template.
 * It orders rows by the point's rowid so that pages follow one another in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Classification.Pyramids
{
    public class PyramidDataLoader : IPyramidDataLoader
    {
        /// <summary>
        /// The column order must match the reader indices used in
        /// BuildPixelClassificationFromReader. In the template, {0} is the mask column, {1} the
        /// page size and {2} the row offset.
        /// </summary>
        private const string _sql = @"
SELECT 
    pc.ID, 
    pc.AnalysisConfidence, 
    pc.CountRate, 
    pc.CompositionStore, 
    pc.DominantCompositionalRangeId,
    pc.AreaMicronSq, 
    pc.GlobalPositionX, 
    pc.GlobalPositionY,
    pc.GlobalRepresentedRegionBounds_MinX,
    pc.GlobalRepresentedRegionBounds_MinY,
    pc.GlobalRepresentedRegionBounds_MaxX,
    pc.GlobalRepresentedRegionBounds_MaxY,
    mp.{0}
FROM PixelClassifications pc
JOIN MeasuredPoints mp on pc.id = mp.id
ORDER BY mp.rowid
LIMIT {1} OFFSET {2}";

        public PixelClassification[] LoadPixelClassificationData(IXRayDbContext context, int pageSize, int pageNumber)
        {
            var pixelClassifications = new List<PixelClassification>(pageSize);

            // Only a Closed connection is rejected; the connection is opened and closed by the
            // caller, not here.
            if (context.DbConnection.State == ConnectionState.Closed)
                throw new ArgumentException("A provided context connection is closed.", nameof(context));

            using (var command = context.DbConnection.CreateCommand())
            {

                command.CommandText = BuildSql(pageSize, pageNumber);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        pixelClassifications.Add(BuildPixelClassificationFromReader(reader));
                    }
                }
            }

            // A page past the last row gives an empty array.
            return pixelClassifications.ToArray();
        }

        /// <summary>
        /// If the table is empty, MIN and MAX return one row of NULLs: the range is then (0, 0).
        /// </summary>
        public (double min, double max) GetCountRateMinMax(IXRayDbContext context)
        {
            using (var command = context.DbConnection.CreateCommand())
            {
                command.CommandText = @"SELECT MIN(CountRate), MAX(CountRate) FROM PixelClassifications";

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read() && !reader.IsDBNull(0))
                        return (reader.GetDouble(0), reader.GetDouble(1));
                }
            }

            return (0, 0);
        }

        private PixelClassification BuildPixelClassificationFromReader(IDataReader reader)
        {
            var id = reader.GetGuid(0);
            // Confidence and the mask blob are the only columns read as nullable.
            var confidence = !reader.IsDBNull(1) ? (double?) reader.GetDouble(1) : null;
            var countRate = reader.GetDouble(2);
            var compositionStore = reader.GetString(3);
            var rangeId = reader.GetGuid(4);
            var area = reader.GetDouble(5);
            var globalX = reader.GetInt32(6);
            var globalY = reader.GetInt32(7);
            var minX = reader.GetInt32(8);
            var minY = reader.GetInt32(9);
            var maxX = reader.GetInt32(10);
            var maxY = reader.GetInt32(11);
            var bitMaskLz4 = reader.IsDBNull(12) ? null : (byte[])reader.GetValue(12);

            // The argument order differs from the column order: area comes after the global
            // position.
            return PixelClassification.CreateFromDatabase(id, confidence, countRate, compositionStore, rangeId, globalX, globalY, area, bitMaskLz4, minX, minY, maxX, maxY);
        }

        private string BuildSql(int pageSize, int pageNumber)
        {
            // The offset is pageSize times a zero-based pageNumber. Page 3 with 1000 rows per page
            // skips 3000 rows and returns rows 3000 to 3999.
            return string.Format(_sql, @"RepresentedRegionMaskBitfieldLZ4", pageSize, pageSize * pageNumber);
        }
    }
}
