// Stand-in for Microsoft.Office.Interop.Excel (the Excel host program's COM interop): a rectangle of a worksheet's cells.
using System;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public class Font
    {
        public bool Bold { get; set; }
    }

    public class Range
    {
        internal Range(Worksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            Worksheet = sheet;
            Row = firstRow;
            Column = firstColumn;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        public Worksheet Worksheet { get; }
        public int Row { get; }
        public int Column { get; }
        public int LastRow { get; }
        public int LastColumn { get; }

        /// <summary>A cell address such as "B12" or "$B$12" as (row, column), 1-based.</summary>
        internal static Tuple<int, int> Parse(string address)
        {
            var m = Regex.Match(address.Replace("$", ""), @"^([A-Za-z]+)(\d+)$");
            if (!m.Success)
                throw new ArgumentException("not a cell address: " + address);
            var column = 0;
            foreach (var c in m.Groups[1].Value.ToUpperInvariant())
                column = column * 26 + (c - 'A' + 1);
            return Tuple.Create(int.Parse(m.Groups[2].Value), column);
        }

        /// <summary>The cells as a 1-based two-dimensional array, as Excel gives it; setting it writes the cells.</summary>
        public object Value2
        {
            get
            {
                // Even one cell gives a 1-by-1 array here, unlike Excel, which gives the bare
                // value.
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { LastRow - Row + 1, LastColumn - Column + 1 }, new[] { 1, 1 });
                for (var r = Row; r <= LastRow; r++)
                    for (var c = Column; c <= LastColumn; c++)
                        values[r - Row + 1, c - Column + 1] = Worksheet.Cells.TryGetValue(Tuple.Create(r, c), out var v) ? v : null;
                return values;
            }
            set
            {
                if (value is Array array && array.Rank == 2)
                {
                    for (var r = 0; r < array.GetLength(0); r++)
                        for (var c = 0; c < array.GetLength(1); c++)
                            Set(Row + r, Column + c, array.GetValue(r + array.GetLowerBound(0), c + array.GetLowerBound(1)));
                }
                else
                {
                    for (var r = Row; r <= LastRow; r++)
                        for (var c = Column; c <= LastColumn; c++)
                            Set(r, c, value);
                }
            }
        }

        public object Value
        {
            // Value equals Value2 here, unlike Excel, whose Value gives dates as DateTime and
            // currency as Decimal.
            get => Value2;
            set => Value2 = value;
        }

        private void Set(int row, int column, object value)
        {
            var key = Tuple.Create(row, column);
            if (value == null)
                Worksheet.Cells.Remove(key);
            else
                Worksheet.Cells[key] = value;
        }

        public string NumberFormat
        {
            get => Worksheet.NumberFormats.TryGetValue(Tuple.Create(Row, Column), out var f) ? f : "General";
            set
            {
                for (var r = Row; r <= LastRow; r++)
                    for (var c = Column; c <= LastColumn; c++)
                        Worksheet.NumberFormats[Tuple.Create(r, c)] = value;
            }
        }

        /// <summary>
        /// Bold here reaches no cell, unlike Excel, where it formats the range.
        /// </summary>
        public Font Font { get; } = new Font();

        public object AutoFilter()
        {
            Worksheet.AutoFilterMode = true;
            return true;
        }

        /// <summary>
        /// AutoFit changes nothing here, unlike Excel, which resizes the columns.
        /// </summary>
        public object AutoFit() => true;

        public Range EntireColumn => this;
    }
}
