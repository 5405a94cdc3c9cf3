/*
 * Exposes a measurement summary as a one-row table. The first two columns hold the project and
 * tileset names, followed by one column per summary detail. The constructor builds the headers
 * once from the detail keys and value types. GetAllRows later rebuilds the values from the same
 * Details and checks that the counts still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    public class MeasurementSummaryDataSource :IDataGridDenormalisedSource
    {
        public IList<ColumnHeader> ColumnHeaders { get; private set; }

        public MeasurementSummaryDataSource(IMeasurementSummary measurementSummary)
        {
            ColumnHeaders = BuildColumnHeaders(measurementSummary);
            _summary = measurementSummary;
        }

        /// <summary>
        /// Only an exact boxed int, double or long gets a numeric type. Null and every other type,
        /// such as float or decimal, fall back to String.
        /// </summary>
        internal static ColumnType GetColumnTypeFromResult(object o)
        {
            if (o == null) return ColumnType.String;

            if (o is int)
                return ColumnType.Integer;

            if (o is double)
                return ColumnType.Double;

            if (o is long)
                return ColumnType.Long;

            return ColumnType.String;
        }

        private static IList<ColumnHeader> BuildColumnHeaders(IMeasurementSummary measurementSummary)
        {
            // A null summary leaves ColumnHeaders null.
            if (measurementSummary == null) return null;

            var columnHeaders = new List<ColumnHeader>();

            columnHeaders.Add(new ColumnHeader("Project", ColumnType.String));
            columnHeaders.Add(new ColumnHeader("Tileset Name", ColumnType.String));
            foreach (var detail in measurementSummary.Details)
            {
                columnHeaders.Add(new ColumnHeader(detail.Key, GetColumnTypeFromResult(detail.Value)));
            }

            return columnHeaders;
        }

        /// <summary>
        /// Builds a single row. Throws if Details now yields a different number of entries than
        /// when the headers were built.
        /// </summary>
        public List<IDenseRow> GetAllRows(string projectName, string tilesetName, string unused1, bool unused2)
        {
            var measurementSummary = new List<IDenseRow> {
                new SummaryRow(projectName, tilesetName, _summary)
            };
            if (measurementSummary[0].Columns.Count != ColumnHeaders.Count)
                throw new Exception(string.Format("Column count {0} does not match header count {1}", measurementSummary[0].Columns.Count, ColumnHeaders.Count));
            return measurementSummary;
        }

        private readonly IMeasurementSummary _summary;

        /// <summary>
        /// Values are added in Details enumeration order, which must match the key order used for
        /// the headers.
        /// </summary>
        private class SummaryRow : IDenseRow
        {
            public List<object> Columns { get; }

            public SummaryRow(string project, string tileSetName, IMeasurementSummary summary)
            {
                var row = new List<object> {
                    project,
                    tileSetName
                };

                foreach (var d in summary.Details)
                    row.Add(d.Value);

                Columns = row;
            }
        }
    }
}
