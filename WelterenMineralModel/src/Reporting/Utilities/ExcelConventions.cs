using System.Globalization;

namespace Rendario.Applications.WelterenMineral.Utilities
{
    /// <summary>
    /// Excel's A1 cell addresses from 1-based rows and columns.
    /// </summary>
    public static class ExcelConventions
    {
        /// <summary>
        /// Row 3, column 28 gives "AB3"; transposed, the row is taken as the column and back.
        /// </summary>
        public static string RowColumnToExcel(int row, int column, bool transpose = false)
        {
            if (transpose)
            {
                var swap = row;
                row = column;
                column = swap;
            }
            var name = string.Empty;
            for (; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name + row.ToString(CultureInfo.InvariantCulture);
        }
    }
}
