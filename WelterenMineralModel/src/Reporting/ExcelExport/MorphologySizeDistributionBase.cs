/*
 * Provides shared helpers for size distribution sources: header lookup by name, plus two parallel
 * mappings from the chosen size metric to a column index and to a sort key. Both switches list the
 * same four metrics and the same pixel-area fallback, so a change to one needs the same change to
 * the other.
 */
using System;
using System.Collections.Generic;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    public abstract class MorphologySizeDistributionBase
    {
        /// <summary>
        /// Returns the first index whose name matches exactly, case-sensitively. Throws
        /// KeyNotFoundException when no name matches.
        /// </summary>
        protected static int FindHeaderColumn(ColumnHeader[] columnHeaders, string columnName)
        {
            for (var i = 0; i < columnHeaders.Length; i++)
            {
                if (columnHeaders[i].Name == columnName)
                    return i;
            }

            throw new KeyNotFoundException("Could not find the column " + columnName);
        }

        protected static int GetSizeColumn(ExportSizeDistributionMetric sizeMetric, int areaColumn, int ecdColumn, int eedColumn, int longAxisColumn)
        {
            switch (sizeMetric)
            {
                case ExportSizeDistributionMetric.PixelArea:
                    return areaColumn;
                case ExportSizeDistributionMetric.EquivalentCircle:
                    return ecdColumn;
                case ExportSizeDistributionMetric.EquivalentEllipse:
                    return eedColumn;
                case ExportSizeDistributionMetric.LongAxis:
                    return longAxisColumn;
            }

            // Any metric value not handled by the switch falls back to the pixel area column.
            return areaColumn;
        }

        /// <summary>
        /// The returned key drives an ascending sort, so smaller grains come first.
        /// </summary>
        protected static Func<T, double> SizeSortFunc<T>(ExportSizeDistributionMetric sizeMetric)
            where T : ParticleMorphologyDenormalisedSource.ParticleReportArea
        {

            switch (sizeMetric)
            {
                case ExportSizeDistributionMetric.PixelArea:
                    return p => p.PixelAreaIncludingInternalPorosityMicronsSquared;
                case ExportSizeDistributionMetric.EquivalentCircle:
                    return p => p.EquivalentCircleDiameter;
                case ExportSizeDistributionMetric.EquivalentEllipse:
                    return p => p.EquivalentEllipseMinorAxis;
                case ExportSizeDistributionMetric.LongAxis:
                    return p => p.LongAxis;
            }

            return p => p.PixelAreaIncludingInternalPorosityMicronsSquared;
        }
    }
}
