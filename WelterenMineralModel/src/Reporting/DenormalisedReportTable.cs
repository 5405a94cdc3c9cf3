/*
 * Holds a report table as a list of column headers and a list of rows of strings, kept in the
 * order they were added and read back by position. Lookups by row header, row colours and row
 * sorting are not supported: they throw or return null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelterenMineralModel.Reporting {
    /// <summary>
    /// Our implementation of a reporting table. 
    /// </summary>
    public class DenormalisedReportTable : IReportTable {
        /// <summary>
        /// Public and mutable; ColumnHeaders returns this same list, so headers added here show up
        /// there.
        /// </summary>
        public readonly List<ColumnHeader> ColumnNames = new List<ColumnHeader>();
        private readonly List<IEnumerable<string>> _rows = new List<IEnumerable<string>>();
    
        public class ColumnHeader : IColumnHeader{            
            private readonly string _columnHeader;

            public ColumnHeader(string columnNames) {
                _columnHeader = columnNames;
            }

            public IList<string> ColumnHeaders{
                get{
                    // Always a one-element list, built anew on each read.
                    return new[] {_columnHeader};
                }
            }

            public override string ToString()
            {
                return _columnHeader;
            }
        }

        public IEnumerable<IColumnHeader> ColumnHeaders
        {
            get
            {
                return ColumnNames;
            }
        }

        public string Name { get; set; }

        public IEnumerable<string> DataForRow(int row){
            // Rows are indexed in insertion order, and an index outside 0 to row count minus one
            // throws.
            return _rows[row];
        }

        public List<string> SortedRowHeaders
        {
            get
            {
                return null;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public IEnumerable<IEnumerable<string>> Rows{
            get { return this._rows; }
        }

        public IEnumerable<string> DataForRow(string rowHeader)
        {
            throw new NotSupportedException();
        }

        public void AddRow(IEnumerable<string> row){
            // The row is stored as given, with no check against the column count.
            _rows.Add(row);
        }

        public Color? GetRowColor(string rowHeader)
        {
            throw new NotSupportedException();
        }

        public List<Color> RowColours
        {
            get { throw new NotSupportedException(); }
        }
    }


}
