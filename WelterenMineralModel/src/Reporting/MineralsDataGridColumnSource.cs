/*
 * Groups a bulk mineral result's percentages into rows at a chosen reporting level and serves them
 * as one data grid column. ChangeLevel rebuilds four parallel lists (sequence numbers, row titles,
 * values, colours) from RawData. The constructor, the IndicateSynthetics setter and GetData all
 * call it. GetSequenceNumbers and GetRowTitles hand out the live lists, so a later rebuild clears
 * and refills what callers hold, while GetData returns a copy.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WelterenMineralModel.Reporting
{
    public class MineralsDataGridColumnSource : IDataGridColumnSource
    {
        protected readonly IMineralDatabase _database;
        protected MineralDatabaseHierarchy.ReportingLevel _level;
        protected readonly string _title;

        /// <summary>
        /// These lists run in parallel: index i in each, and in RowColours, describes the same
        /// grouped row, so ChangeLevel must clear and fill all four together.
        /// </summary>
        private readonly List<double> _sequenceNumbers = new List<double>();
        private readonly List<string> _headers = new List<string>();
        private readonly List<double> _data = new List<double>();
        public List<Color?> RowColours { get; } = new List<Color?>();
        private bool _indicateSynthetics;

        public MineralsDataGridColumnSource(IBulkMineralResult areaOrWeight, IMineralDatabase database, MineralDatabaseHierarchy.ReportingLevel level, string title, bool indicateSynthetics)
        {
            RawData = areaOrWeight;
            _database = database;
            _title = title;
            _indicateSynthetics = indicateSynthetics;
            // Runs last because it reads RawData, which must already be set.
            ChangeLevel(level);
        }

        public Type ReportingType
        {
            get { return null; }
        }

        public bool IndicateSynthetics
        {
            set
            {
                _indicateSynthetics = value;
                ChangeLevel(_level);
            }
        }

        public IBulkMineralResult Data
        {
            get { return RawData; }
        }

        public void ChangeLevel(MineralDatabaseHierarchy.ReportingLevel level)
        {
            _sequenceNumbers.Clear();
            _headers.Clear();
            _data.Clear();
            RowColours.Clear();
            _level = level;

            // Entries that share a label at this level merge into one row. For example, entries of
            // 12.5 and 7.5 become one row of 20, keeping the smaller of their Sequence values and
            // the colour of the first entry. Rows are then ordered by that smallest sequence.
            var groupedRows = RawData.BulkValuePercent.GroupBy(kvp => kvp.Key.GetLabelAtLevel(level)).Select(grouping => new
            {
                grouping.Key.DecoratedName,
                TotalValue = grouping.Sum(g => g.Value),
                SequenceNumber = grouping.Min(g => g.Key.Sequence),
                RawColour = grouping.First().Key.Colour[level],
            }).OrderBy(row => row.SequenceNumber).ToList();

            foreach (var row in groupedRows)
            {
                _sequenceNumbers.Add(row.SequenceNumber);
                _headers.Add(row.DecoratedName);
                _data.Add(row.TotalValue);
                RowColours.Add(row.RawColour);
            }
        }

        public List<double> GetSequenceNumbers()
        {
            return _sequenceNumbers;
        }

        public string GetSequenceHeader()
        {
            return "Sequence";
        }

        public List<string> GetRowTitles()
        {
            return _headers;
        }

        public string GetTitlesHeader()
        {
            return _level.ToString();
        }

        public List<double> GetData()
        {
            // Rebuilds from RawData first, since RawData has a public setter and may have been
            // replaced since the last rebuild.
            ChangeLevel(_level);
            // Returns a copy, so the next rebuild does not change the list the caller got.
            return _data.ToList();
        }

        public bool IsDataPercentage
        {
            get { return true; }
        }

        public string GetDataHeader()
        {
            return _title;
        }

        public string FormatString
        {
            get { return "G17"; }
        }

        public IBulkMineralResult RawData { get; set; }

        public List<string> GetUnits()
        {
            return null;
        }
    }
}
