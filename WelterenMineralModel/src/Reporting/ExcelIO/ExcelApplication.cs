using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace WelterenMineralModel.ExcelIO
{
    /// <summary>
    /// One Excel instance with one workbook, started at construction and closed on dispose. Worksheets
    /// are numbered from 0 after the workbook's first (default) sheet; each has one buffered writer.
    /// </summary>
    public class ExcelApplication : IDisposable
    {
        private readonly Application _application;
        private readonly Dictionary<Worksheet, ExcelWorkSheetWriter> _writers = new Dictionary<Worksheet, ExcelWorkSheetWriter>();

        /// <summary>
        /// Whether Excel can be started, and the reason when it cannot.
        /// </summary>
        public static Tuple<bool, string> ExcelInstalled
        {
            get
            {
                try
                {
                    new Application().Quit();
                    return Tuple.Create(true, string.Empty);
                }
                catch (Exception e)
                {
                    return Tuple.Create(false, e.Message);
                }
            }
        }

        public ExcelApplication()
        {
            _application = new Application { Visible = false, DisplayAlerts = false };
            ActiveWorkbook = _application.Workbooks.Add(Type.Missing);
        }

        public Workbook ActiveWorkbook { get; }

        public int WorkSheetCount => ActiveWorkbook.Sheets.Count;

        public Worksheet AddWorkSheet()
        {
            return ActiveWorkbook.Sheets.Add();
        }

        /// <summary>
        /// A null sheet (one that was never written) is ignored.
        /// </summary>
        public void DeleteWorkSheet(Worksheet worksheet)
        {
            if (worksheet == null)
            {
                return;
            }
            _writers.Remove(worksheet);
            worksheet.Delete();
        }

        public Worksheet FindWorksheetByName(string name)
        {
            return ActiveWorkbook.Sheets.Cast<Worksheet>().FirstOrDefault(w => w.Name == name);
        }

        /// <summary>
        /// Sheet 0 is the first one after the workbook's default sheet.
        /// </summary>
        public Worksheet Sheets(int index)
        {
            return ActiveWorkbook.Sheets[index + 1];
        }

        public ExcelWorkSheetWriter GetWorksheetWriter(Worksheet worksheet)
        {
            if (!_writers.TryGetValue(worksheet, out var writer))
            {
                writer = new ExcelWorkSheetWriter(worksheet);
                _writers.Add(worksheet, writer);
            }
            return writer;
        }

        public void Dispose()
        {
            _application.Quit();
        }
    }
}
