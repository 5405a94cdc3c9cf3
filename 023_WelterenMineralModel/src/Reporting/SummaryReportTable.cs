using Rendario.Applications.WelterenMineral.Utils.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Holds a table of string values, each keyed by a row name and a column of project, tile set
    /// and region, with an optional colour for each row.
    /// </summary>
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
            /// Creates a new array on each read, in the fixed order project, tile set, region.
            /// </summary>
            public IList<string> ColumnHeaders => new[] { Project, TileSet, Region };
        }
        
        private readonly Dictionary<string, Color> _rowColours = new Dictionary<string, Color>();
        private readonly TwoKeyDictionary<string, ColumnHeader, string> _data = new TwoKeyDictionary<string, ColumnHeader, string>();
        public void SetData(string rowHeader, ColumnHeader columnHeader, string value)
        {
            // Writing to the same row and column again replaces the earlier value.
            _data[rowHeader, columnHeader] = value;

        }
        public void SetRowColour(string rowHeader, Color value)
        {
            _rowColours[rowHeader] = value;
        }

        public string Name { get; set; }
        /// <summary>
        /// Columns are sorted by project and then tile set only, while DataForRow also sorts by
        /// region, so two columns that differ only by region may come out in a different order than
        /// their values.
        /// </summary>
        public IEnumerable<IColumnHeader> ColumnHeaders => _data.Keys2.OrderBy(p => p.Project).ThenBy(p => p.TileSet);

        public List<string> SortedRowHeaders { get; set; } = new List<string>();

        public bool DataHasRowsHeaders => true;

        public bool PadFirstColumnForHeaders => true;

        /// <summary>
        /// Access by row index always returns nothing; rows are read by their header name.
        /// </summary>
        public IEnumerable<string> DataForRow(int i)
        {
            return Enumerable.Empty<string>();
        }

        public IEnumerable<string> DataForRow(string rowHeader)
        {
            return _data.WithKey1(rowHeader).OrderBy(kvp => kvp.Key.Project).ThenBy(kvp => kvp.Key.TileSet).ThenBy(
                kvp => kvp.Key.Region).Select(kvp => kvp.Value);
        }

        /// <summary>
        /// Returns null when no colour was set for the row.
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
