/*
 * Copies a parsed peak table into a DataTable for grid display, with one string-typed column per
 * column name and one row per peak whose field values fill the columns in order.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using System.Data;
    using System.Linq;

    using Maps.Plugins.ViewModels;

    using MapsPlugin.XPS.Manager;

    public class PeakTableViewModel : ViewModelBase
    {
        private PeakTable peakTable;

        public PeakTableViewModel(PeakTable peakTable)
        {
            this.peakTable = peakTable;

            // A null table leaves DataTable null rather than empty.
            if (peakTable != null)
            {
                this.DataTable = new DataTable();

                foreach (var columnName in peakTable.ColumnNames)
                {
                    var column = new DataColumn(columnName, typeof(string));
                    this.DataTable.Columns.Add(column);
                }

                foreach (var peak in peakTable.Rows)
                {
                    var values = peak.Fields.ToArray();
                    // Values bind by position. A row with more fields than columns makes Rows.Add
                    // throw, while a row with fewer leaves the remaining columns at their default.
                    this.DataTable.Rows.Add(values);
                }
            }
        }

        public DataTable DataTable { get; }
    }
}
