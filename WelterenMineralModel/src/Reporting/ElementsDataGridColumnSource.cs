/*
 * Lists the bulk percentage of each element as a single-column grid, with one row per element and
 * rows ordered by atomic number. Elements whose value is not positive are left out. The
 * constructor fills the sequence, title and data lists once, and the getters return those same
 * lists afterwards.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Welteren.Report.Query;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace WelterenMineralModel.Reporting
{
    public class ElementsDataGridColumnSource : IDataGridColumnSource
    {
	    private readonly string _name;
        private readonly IEnumerable<QSElement> _availableElements;
        private readonly IBulkElementResult _assay;
        private readonly List<double> _sequenceNumbers = new List<double>();
        private readonly List<string> _rowTitles = new List<string>();
        private readonly List<double> _data = new List<double>();

        public ElementsDataGridColumnSource(IBulkElementResult assay, IEnumerable<QSElement> availableElements, string name)
        {
            this._assay = assay;
            this._name = name;
            // Sorts the available elements by atomic number.
            this._availableElements = availableElements.OrderBy(element => element.AtomicNumber);
            this.BuildReport();
        }

        /// <summary>
        /// Gives one null colour per data row, so the colour list always matches the row count.
        /// </summary>
        public List<Color?> RowColours => _data.Select(_ => (Color?)null).ToList();

        private void BuildReport()
        {
            // Enumerates the assay ordered by atomic number, so the parallel lists come out sorted
            // with the atomic number as the sequence value.
            foreach (var er in _assay.BulkValuePercent.OrderBy(o => o.Key.AtomicNumber))
            {
                var num = er.Key.AtomicNumber;
                var symbol = er.Key.Symbol;
                var value = er.Value;
                // The negated comparison skips zero, negative and NaN values alike, because NaN >
                // 0.0 is false.
                if (!(value > 0.0))
                    continue;
                this._sequenceNumbers.Add(num);
                this._rowTitles.Add(symbol);
                this._data.Add(value);
            }
        }

        public List<double> GetSequenceNumbers()
        {
            return this._sequenceNumbers;
        }

        public string GetSequenceHeader()
        {
            return "Atomic Number";
        }

        public List<string> GetRowTitles()
        {
            return this._rowTitles;
        }

        public string GetTitlesHeader()
        {
            return "Element";
        }

        /// <summary>
        /// Returns the same list instance on every call, so changes a caller makes are visible to
        /// later callers.
        /// </summary>
        public List<double> GetData()
        {
            return this._data;
        }

        public bool IsDataPercentage => true;

        /// <summary>
        /// Exposes the unfiltered assay, including the zero or negative entries that the grid rows
        /// leave out.
        /// </summary>
        public IDictionary<QSElement, double> RawAssay => this._assay.BulkValuePercent;

        public string GetDataHeader()
        {
	        return _name; 
        }

        public string FormatString { get; } = "G17";

        public List<string> GetUnits() => null;

	    public System.Type ReportingType => null; 
    }
}
