using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// <see cref="System.Windows.Forms.DataGridView"/> makes Properties into view columns.
    /// <example><code>
    /// List&lt;DataGridRowComponents&gt; qqq = model.DataGridRows(...); 
    /// _dummyDataGridView.DataSource = qqq;
    /// </code></example>
    /// </summary>
    /// Denormalised = Single non-hierachical table.
    public interface IDataGridDenormalisedSource
    {
        /// <summary>
        /// Hierarchy of the Column. Each has the End Property of Column with their singular DisplayName.
        /// Having a chain allow Columns in the ListView to display grouped Headings
        /// </summary>
        IList<ColumnHeader> ColumnHeaders { get; }

        /// <summary>
        /// Builds every row of the denormalised table. Project, tileset and export file names are
        /// passed in so rows can carry them as identifying columns; containsRoi says whether
        /// region-of-interest rows are present.
        /// </summary>
        List<IDenseRow> GetAllRows(string projectName, string tilesetName, string excelExportFilename, bool containsRoi);
    }

    public interface IDataGridDenormalisedXYSource : IDataGridDenormalisedSource
    {
        /// <summary>
        /// Column indexes used to plot series from the flat table. Nullable ones may be absent from
        /// a table, so callers check for null before using them.
        /// </summary>
        int? MineralColumn { get; }
        int? TilesetColumn { get; }
        int? SeriesNameColumn { get; }
        /// <summary>
        /// X, cumulative Y and non-cumulative Y columns are always present in an XY source.
        /// </summary>
        int XColumn { get; }
        int CumulativeYColumn { get; }
        int NonCumulativeYColumn { get; }
    }

    /// <summary>
    /// Single-column data source; the data, titles, sequence numbers, units and colours lists are
    /// read as parallel by row position.
    /// </summary>
    public interface IDataGridColumnSource
    {
        string GetDataHeader();

        List<double> GetData();

        string GetTitlesHeader();

        List<string> GetRowTitles();

        string GetSequenceHeader();

        List<double> GetSequenceNumbers();

        bool IsDataPercentage { get; }

        string FormatString { get; }

        List<string> GetUnits();

        List<Color?> RowColours { get; }
    }

    /// <summary>
    /// A denormalised grid whose rows depend on a selection drawn from AvailableSelection.
    /// </summary>
    public interface IDenormalisedBySelectionDataGrid<T> : IDataGridDenormalisedSource
    {
        string SelectionDescription { get; }
        string ReportValueDescription { get; }
        IEnumerable<T> AvailableSelection { get; }
    }

    /// <summary>
    /// This just shows an underlying Columns array shares paired usage
    /// </summary>
    public interface IDenseRow
    {
        /// <summary>
        /// Cell values in the same order as the source's ColumnHeaders, one entry per header.
        /// </summary>
        List<object> Columns { get; }
    }
}
