using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// A locking report (by area or by free surface) as one row per secondary list entry: the share
    /// of the entry that is liberated, binary, ternary and complex locked.
    /// </summary>
    public class LockingSummaryDenormalisedSource : IDataGridDenormalisedSource
    {
        private readonly ISecondaryLockingReport _report;
        private readonly LiberationReportType _reportType;

        public LockingSummaryDenormalisedSource(ISecondaryLockingReport report, LiberationReportType reportType)
        {
            _report = report;
            _reportType = reportType;
        }

        /// <summary>
        /// The locking categories in their numbered order, each a column.
        /// </summary>
        internal static readonly LockingLiberationCategory[] Categories =
        {
            LockingLiberationCategory.Liberated,
            LockingLiberationCategory.BinaryLocked,
            LockingLiberationCategory.TernaryLocked,
            LockingLiberationCategory.ComplexLocked
        };

        internal static IEnumerable<ColumnHeader> CategoryHeaders => Categories.Select(c => new ColumnHeader(c.ToString(), ColumnType.Percentage));

        public IList<ColumnHeader> ColumnHeaders =>
            new[] { new ColumnHeader("Maps Project", ColumnType.String), new ColumnHeader("Tileset", ColumnType.String), new ColumnHeader("Mineral", ColumnType.String) }
                .Concat(CategoryHeaders)
                .ToList();

        public List<IDenseRow> GetAllRows(string projectName, string tilesetName, string excelExportFilename, bool containsRoi)
        {
            var entries = _report.SourceData.SecondaryList.ReportingGroups;
            return _report.Results[_reportType].Summary
                .OrderBy(o => entries[o.Key].Name)
                .Select(o => (IDenseRow)new LockingRow(new object[] { projectName, tilesetName, entries[o.Key].Name }, o.Value))
                .ToList();
        }

        /// <summary>
        /// Naming columns, then the entry's share in each category (0 where it has none).
        /// </summary>
        internal class LockingRow : IDenseRow
        {
            public LockingRow(IEnumerable<object> names, LockingDetailEntry entry)
            {
                Columns = names.Concat(Categories.Select(c => (object)(entry.Liberation.TryGetValue(c, out var p) ? p.Value : 0.0))).ToList();
            }

            public List<object> Columns { get; }
        }
    }
}
