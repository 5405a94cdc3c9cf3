// Stand-in for Microsoft.Office.Interop.Excel (the Excel host program's COM interop): a workbook of worksheets that keeps
// every cell written and saves it as an .xlsx file (ClosedXML). Charts and pivot tables keep their settings; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The Excel program: a set of open workbooks.</summary>
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; } = true;

        public void Quit() => Workbooks.Items.Clear();
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Items = new List<Workbook>();

        /// <summary>A new workbook with one empty sheet, Sheet1, as Excel makes it.</summary>
        public Workbook Add(object Template = null)
        {
            var workbook = new Workbook();
            workbook.Sheets.Add();
            Items.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        public Workbook()
        {
            Sheets = new Sheets(this);
        }

        public Sheets Sheets { get; }

        public PivotCaches PivotCaches() => new PivotCaches();

        /// <summary>Writes every worksheet's cells (values, number formats) to Filename as .xlsx.</summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
            object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage,
            object TextVisualLayout, object Local)
        {
            using (var book = new XLWorkbook())
            {
                foreach (var sheet in Sheets.Items)
                {
                    var target = book.Worksheets.Add(sheet.Name);
                    foreach (var cell in sheet.Cells)
                    {
                        var c = target.Cell(cell.Key.Item1, cell.Key.Item2);
                        c.Value = cell.Value;
                        if (sheet.NumberFormats.TryGetValue(cell.Key, out var format))
                            c.Style.NumberFormat.Format = format;
                    }
                }
                book.SaveAs((string)Filename);
            }
            MarkOpenable((string)Filename);
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        /// <summary>
        /// Excel registers its workbooks with the system, so that starting a saved workbook
        /// (Process.Start(file), shell-execute) succeeds. Mono 6.8 starts a shell-executed file itself
        /// only when it is marked executable (its fallback to an opener such as xdg-open returns
        /// before running it), so the stand-in marks the workbook so; the start opens no window.
        /// </summary>
        private static void MarkOpenable(string filename)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                chmod(filename, 0x1ED); // 0755
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _workbook;
        internal readonly List<Worksheet> Items = new List<Worksheet>();

        internal Sheets(Workbook workbook)
        {
            _workbook = workbook;
        }

        public int Count => Items.Count;

        /// <summary>1-based, as in Excel.</summary>
        public Worksheet this[int index] => Items[index - 1];

        /// <summary>A new sheet after the last one, named SheetN.</summary>
        public Worksheet Add()
        {
            var sheet = new Worksheet(_workbook) { Name = "Sheet" + (Items.Count + 1) };
            Items.Add(sheet);
            return sheet;
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Worksheet
    {
        private readonly Workbook _workbook;

        internal Worksheet(Workbook workbook)
        {
            _workbook = workbook;
            Shapes = new Shapes(this);
        }

        public string Name { get; set; }

        /// <summary>Cell values by (row, column), both 1-based.</summary>
        public Dictionary<Tuple<int, int>, object> Cells { get; } = new Dictionary<Tuple<int, int>, object>();

        internal Dictionary<Tuple<int, int>, string> NumberFormats { get; } = new Dictionary<Tuple<int, int>, string>();

        public bool AutoFilterMode { get; set; }

        public Shapes Shapes { get; }

        private readonly PivotTables _pivotTables = new PivotTables();

        public dynamic PivotTables() => _pivotTables;

        public RangeIndexer Range => new RangeIndexer(this);

        /// <summary>From A1 to the last row and column holding a value.</summary>
        public Microsoft.Office.Interop.Excel.Range UsedRange => Cells.Count == 0
            ? new Microsoft.Office.Interop.Excel.Range(this, 1, 1, 1, 1)
            : new Microsoft.Office.Interop.Excel.Range(this, 1, 1, Cells.Keys.Max(k => k.Item1), Cells.Keys.Max(k => k.Item2));

        public void Delete() => _workbook.Sheets.Items.Remove(this);

        public void Activate()
        {
        }

        public sealed class RangeIndexer
        {
            private readonly Worksheet _sheet;

            internal RangeIndexer(Worksheet sheet)
            {
                _sheet = sheet;
            }

            public Microsoft.Office.Interop.Excel.Range this[object topLeft, object bottomRight]
            {
                get
                {
                    var a = Microsoft.Office.Interop.Excel.Range.Parse((string)topLeft);
                    var b = Microsoft.Office.Interop.Excel.Range.Parse((string)(bottomRight ?? topLeft));
                    return new Microsoft.Office.Interop.Excel.Range(_sheet, a.Item1, a.Item2, b.Item1, b.Item2);
                }
            }
        }
    }
}
