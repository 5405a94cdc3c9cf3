using System.Collections.Generic;
using System.Drawing;

namespace WelterenMineralModel.Reporting
{
    /// <remarks>Written to supported particle analyis (SVG) Measurements or Tilesets</remarks>
    public interface IReportTable
    {
        /// <summary>
        /// Held Headers.
        /// Multilevel - (Rows enuemrated first Cells) is possible by IColumnHeaders
        /// </summary>
        IEnumerable<IColumnHeader> ColumnHeaders { get; }

        /// <summary>
        /// 1 Row. Values of that Row.
        /// </summary>
        /// <param name="rowHeader">MineralName -- Particle Id</param>
        /// <returns>Enumerated Values of the TilesetName</returns>
        IEnumerable<string> DataForRow(string rowHeader);

        /// <summary>
        /// Display colour of the named row, or null when the row has no colour.
        /// </summary>
        Color? GetRowColor(string rowHeader);

        /// <summary>
        /// 1 Row. Values of that Row.
        /// </summary>
        /// <param name="row">Sorted Row Position</param>
        /// <returns>Enumerated Values at Row</returns>
        IEnumerable<string> DataForRow(int row);

        /// <summary>
        /// Often Tileset Names sorted for reporting
        /// </summary>
        List<string> SortedRowHeaders { get; set; }

        /// <summary>
        /// Cached only
        /// </summary>
        string Name { get; set; }
    }
}
