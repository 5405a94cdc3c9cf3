using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Rendario.Applications.WelterenMineral.Utilities;

namespace WelterenMineralModel.ExcelIO
{
    /// <summary>
    /// Buffers a worksheet's rows, written field by field and line by line, and puts them into the
    /// sheet in one go (FlushToExcel). Rows and columns are numbered from 1, as in Excel; the buffer
    /// stays readable (AsString) until Clear.
    /// </summary>
    public class ExcelWorkSheetWriter
    {
        private const string PercentageFormat = "0.00%";
        private const string ScientificFormat = "0.00E+00";

        private readonly Worksheet _worksheet;
        private readonly List<List<object>> _rows = new List<List<object>> { new List<object>() };
        private readonly Dictionary<Tuple<int, int>, string> _formats = new Dictionary<Tuple<int, int>, string>();
        private readonly HashSet<Tuple<int, int>> _bold = new HashSet<Tuple<int, int>>();

        public ExcelWorkSheetWriter(Worksheet worksheet)
        {
            _worksheet = worksheet;
        }

        /// <summary>
        /// Rows written, counting a started last line.
        /// </summary>
        public int StoredRows => _rows.Last().Count == 0 ? _rows.Count - 1 : _rows.Count;

        public int StoredColumns => _rows.Max(r => r.Count);

        private Tuple<int, int> CurrentCell => Tuple.Create(_rows.Count, _rows.Last().Count + 1);

        public void WriteField(object value)
        {
            _rows.Last().Add(value);
        }

        public void WriteField(string value) => WriteField((object)value);

        public void WriteField(double value) => WriteField((object)value);

        public void WriteField(int value) => WriteField((object)value);

        public void WriteField(long value) => WriteField((object)value);

        public void WriteFieldBold(string value)
        {
            _bold.Add(CurrentCell);
            WriteField(value);
        }

        public void WritePercentage(double value)
        {
            _formats[CurrentCell] = PercentageFormat;
            WriteField(value);
        }

        public void WriteScientific(double value)
        {
            _formats[CurrentCell] = ScientificFormat;
            WriteField(value);
        }

        public void WriteLine()
        {
            _rows.Add(new List<object>());
        }

        /// <summary>
        /// The buffered value as text (current culture), or null outside what was written.
        /// </summary>
        public string AsString(int row, int column)
        {
            if (row < 1 || row > _rows.Count || column < 1 || column > _rows[row - 1].Count)
            {
                return null;
            }
            return Convert.ToString(_rows[row - 1][column - 1], CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Smallest and largest number in the given row; infinities when it holds none.
        /// </summary>
        public void FindColumnRange(int row, out double minValue, out double maxValue)
        {
            minValue = double.PositiveInfinity;
            maxValue = double.NegativeInfinity;
            if (row < 1 || row > _rows.Count)
            {
                return;
            }
            foreach (var value in _rows[row - 1].Where(v => v is double || v is int || v is long))
            {
                var d = Convert.ToDouble(value);
                minValue = Math.Min(minValue, d);
                maxValue = Math.Max(maxValue, d);
            }
        }

        /// <summary>
        /// Writes the buffered rows into the sheet from A1, or the rows as columns when transposed.
        /// </summary>
        public void FlushToExcel(bool transpose = false)
        {
            var rows = StoredRows;
            var columns = StoredColumns;
            if (rows == 0 || columns == 0)
            {
                return;
            }
            var values = transpose ? new object[columns, rows] : new object[rows, columns];
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < _rows[r].Count; c++)
                {
                    if (transpose)
                        values[c, r] = _rows[r][c];
                    else
                        values[r, c] = _rows[r][c];
                }
            }
            var last = ExcelConventions.RowColumnToExcel(rows, columns, transpose);
            _worksheet.Range["A1", last].Value2 = values;
            foreach (var format in _formats)
            {
                var cell = ExcelConventions.RowColumnToExcel(format.Key.Item1, format.Key.Item2, transpose);
                _worksheet.Range[cell, cell].NumberFormat = format.Value;
            }
            foreach (var bold in _bold)
            {
                var cell = ExcelConventions.RowColumnToExcel(bold.Item1, bold.Item2, transpose);
                _worksheet.Range[cell, cell].Font.Bold = true;
            }
        }

        public void AddWorksheetSortFilter()
        {
            _worksheet.UsedRange.AutoFilter();
        }

        public void AutoFitSheetColumns()
        {
            _worksheet.UsedRange.EntireColumn.AutoFit();
        }

        /// <summary>
        /// Drops the buffer; what was flushed stays in the sheet.
        /// </summary>
        public void Clear()
        {
            _rows.Clear();
            _rows.Add(new List<object>());
            _formats.Clear();
            _bold.Clear();
        }
    }
}
