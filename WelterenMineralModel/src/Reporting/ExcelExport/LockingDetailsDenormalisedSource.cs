using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// The associations of a locking report (by area or by free surface): one row per pair of
    /// secondary list entries found locked together, with the share of the first entry locked with
    /// the second in each category.
    /// </summary>
    public class LockingDetailsDenormalisedSource : IDataGridDenormalisedSource
    {
        private readonly ISecondaryLockingReport _report;
        private readonly LiberationReportType _reportType;

        public LockingDetailsDenormalisedSource(ISecondaryLockingReport report, LiberationReportType reportType)
        {
            _report = report;
            _reportType = reportType;
        }

        public IList<ColumnHeader> ColumnHeaders =>
            new[]
                {
                    new ColumnHeader("Maps Project", ColumnType.String), new ColumnHeader("Tileset", ColumnType.String),
                    new ColumnHeader("Mineral", ColumnType.String), new ColumnHeader("Locked With", ColumnType.String)
                }
                .Concat(LockingSummaryDenormalisedSource.CategoryHeaders)
                .ToList();

        /// <summary>
        /// Pairs that never occur hold no entry and give no row.
        /// </summary>
        public List<IDenseRow> GetAllRows(string projectName, string tilesetName, string excelExportFilename, bool containsRoi)
        {
            var entries = _report.SourceData.SecondaryList.ReportingGroups;
            return _report.Results[_reportType].LockingAssociationByMineral
                .OrderBy(o => entries[o.Key].Name)
                .SelectMany(mineral => mineral.Value
                    .Where(other => other.Value != null)
                    .OrderBy(other => entries[other.Key].Name)
                    .Select(other => (IDenseRow)new LockingSummaryDenormalisedSource.LockingRow(
                        new object[] { projectName, tilesetName, entries[mineral.Key].Name, entries[other.Key].Name }, other.Value)))
                .ToList();
        }
    }
}
