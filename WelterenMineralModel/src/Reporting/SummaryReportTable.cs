/*
 * Holds report cells keyed by row header and column header, along with optional row colours.
 * Columns come from the column headers that have values stored, sorted by project, tile set and
 * region. Each row's values follow that same column order. Row order comes from SortedRowHeaders,
 * which the caller sets and SetData does not fill.
 */
using Rendario.Applications.WelterenMineral.Utils.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace WelterenMineralModel.Reporting
{
    public class SummaryReportTable : IReportTable
    {
        public class ColumnHeader : IColumnHeader
        {
            public readonly string Project;
            public readonly string TileSet;
            public readonly string Region;

            public ColumnHeader(string project, string tileSet, string region)
            {
                Project = project;
                TileSet = tileSet;
                Region = region;
            }

            /// <summary>
            /// Gives the three header parts in the same order the columns are sorted by.
            /// </summary>
            public IList<string> ColumnHeaders => new[] { Project, TileSet, Region };
        }
        
        private readonly Dictionary<string, Color> _rowColours = new Dictionary<string, Color>();
        private readonly TwoKeyDictionary<string, ColumnHeader, string> _data = new TwoKeyDictionary<string, ColumnHeader, string>();
        public void SetData(string rowHeader, ColumnHeader columnHeader, string value)
        {
            _data[rowHeader, columnHeader] = value;

        }
        public void SetRowColour(string rowHeader, Color value)
        {
            // A later colour for the same row replaces the earlier one.
            _rowColours[rowHeader] = value;
        }

        public string Name { get; set; }
        /// <summary>
        /// Columns are sorted by project, tile set and region; DataForRow gives its values in this order.
        /// </summary>
        public IEnumerable<IColumnHeader> ColumnHeaders => _data.Keys2.OrderBy(p => p.Project).ThenBy(p => p.TileSet).ThenBy(p => p.Region);

        public List<string> SortedRowHeaders { get; set; } = new List<string>();

        public bool DataHasRowsHeaders => true;

        public bool PadFirstColumnForHeaders => true;

        /// <summary>
        /// Always returns an empty sequence; row values are available only through the row-header
        /// overload.
        /// </summary>
        public IEnumerable<string> DataForRow(int i)
        {
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// One value per column of ColumnHeaders; null (an empty cell) where the row has none.
        /// </summary>
        public IEnumerable<string> DataForRow(string rowHeader)
        {
            // The row's cells are copied into a dictionary so that each column can be looked up
            // directly.
            var row = _data.WithKey1(rowHeader).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            // The cast holds because ColumnHeaders is built from the column keys stored in the
            // data.
            return ColumnHeaders.Select(c => row.TryGetValue((ColumnHeader)c, out var value) ? value : null);
        }

        /// <summary>
        /// Returns null when no colour has been set for the row.
        /// </summary>
        public Color? GetRowColor(string rowHeader)
        {
            if (_rowColours.TryGetValue(rowHeader, out var result))
                return result;
            else
                return null;
        }
    }
}
