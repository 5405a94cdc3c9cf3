/*
 * Turns per-mineral elemental deportment into a one-column report grid for a single selected
 * element, grouping minerals by their label at the current reporting level. The constructor picks
 * a starting element and builds the grid straight away. Every change of level, element or
 * synthetic decoration rebuilds three parallel lists: sequence numbers, mineral names and values.
 * GetAllRows switches the selection through every element in turn to produce flat sample, mineral,
 * element and value rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Welteren.Report.Query;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace WelterenMineralModel.Reporting
{

	/// <summary>
	/// A flat row whose columns follow the order of the static Headers array: sample, mineral,
	/// element symbol, then value.
	/// </summary>
	internal class DeportmentRow : IDenseRow
	{
		public DeportmentRow(string sample, QSElement element, string mineral, double value)
		{
			Columns = new List<object>()
				{
					sample,
					mineral,
					element.Symbol,
					value
				};
		}

		public List<object> Columns { get; }
	};

	public class ElementalDeportmentDataGridColumnSource : IDenormalisedBySelectionDataGrid<QSElement>
	{

		protected MineralDatabaseHierarchy.ReportingLevel _level;
		protected readonly string _title;
		private readonly List<double> _sequenceNumbers = new List<double>();
	    private readonly List<string> _headers = new List<string>();
	    private readonly List<double> _data = new List<double>();

	    private bool _indicateSynthetics; 
	    public QSElement SelectedElement { get; private set; }
	   
		public ElementalDeportmentDataGridColumnSource(
			IBulkMineralResultByWeight bulkMineralWeight,
			Dictionary<QSElement, ElementalDeportment> fullDeportment,
			MineralDatabaseHierarchy.ReportingLevel level,
			string title,
            bool indicateSynthetics)
		{
		    SourceWeightPercent = bulkMineralWeight;
            FullDeportment = fullDeportment;
			_level = level;

		    // The starting element is the largest assay entry of the mineral with the largest bulk
		    // value, or element 1 when either collection is empty. It need not be a deportment
		    // key, in which case every group sums to zero and the grid is empty.
		    SelectedElement = FindHeaviestElementFromHeavistMineral(bulkMineralWeight);

		    _title = title;

            _indicateSynthetics = indicateSynthetics;

			ChangeLevel(_level);
		}

		private IMineralDatabase MineralDatabase => SourceWeightPercent.MineralDatabase;

	    public Type ReportingType => typeof (QSElement);

        /// <summary>
        /// The setter rebuilds through ChangeLevel first, so names pick up the new decoration even
        /// when ChooseElement rejects the current element.
        /// </summary>
        public bool IndicateSynthetics
        {
            set
            {
                _indicateSynthetics = value;
                ChangeLevel(_level);
                ChooseElement(SelectedElement);
            }
        }

		/// <summary>
		/// Clears and refills the three parallel lists that GetSequenceNumbers, GetRowTitles and
		/// GetData hand out, so those lists change under any caller holding them.
		/// </summary>
		private void RebuildDatasource()
        {
            _sequenceNumbers.Clear();
            _headers.Clear();
            _data.Clear();

            if (SelectedElement != null)
            {
                // For example, two entries sharing a label, with sequences 3 and 5 and deportments
                // 10 and 2.5, become one row with sequence 4 and value 12.5. An entry with no
                // label at the level throws. Rows are sorted by average sequence, ascending.
                var results =
                    MineralDatabase.CompositionalRangesById.Select(kvp => kvp.Value)
                        .GroupBy(entry => entry.GetLabelAtLevel(_level)
                            ?? throw new Exception($"Unable to find label for mineral {entry.Name} for level {_level})"))
                        .Select(
                            grouping => new
                                         {
                                             MineralLabel = grouping.GetRepresentativeEntryForMineralGrouping().GetLabelAtLevel(_level),
                                             Value = grouping.Sum(
                                                 entry => (FullDeportment.TryGetValue(SelectedElement, out var deportment))
                                                              ? deportment.Deportment.GetOrDefault(entry)
                                                              : 0.0),
                                             SequenceNumber = grouping.Average(entry => entry.Sequence)
                                         })
                        .Select(
                            result => new
                                      {
                                          Name = _indicateSynthetics ? result.MineralLabel.DecoratedName : result.MineralLabel.Name,
                                          result.Value,
                                          result.SequenceNumber
                                      }).OrderBy(row => row.SequenceNumber)
                        .ToList();

                // Zero totals are dropped from all three lists together, so index i refers to the
                // same mineral in each list.
                foreach (var rvrow in results)
                {
                    var value = rvrow.Value;
                    if (value != 0)
                    {
                        _sequenceNumbers.Add(rvrow.SequenceNumber);
                        _headers.Add(rvrow.Name);
                        _data.Add(value);
                    }
                }
            }
        }

		public void ChangeLevel(MineralDatabaseHierarchy.ReportingLevel level)
		{
			_level = level;
			RebuildDatasource();
		}

	    /// <summary>
	    /// An element with no deportment entry leaves the selection and lists untouched and returns
	    /// false.
	    /// </summary>
	    public bool ChooseElement(QSElement element)
		{
			if (!FullDeportment.ContainsKey(element))
				return false;
			SelectedElement = element;
			RebuildDatasource();
			return true;
		}

		public IEnumerable<QSElement> AvailableSelection => FullDeportment.Keys;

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
			return $"{_level}";
		}

		public List<double> GetData()
		{
			// Rebuilds before reading and returns a copy, unlike the sequence and title getters,
			// which return the live lists.
			ChangeLevel(_level);
			return _data.ToList();
		}

		public bool IsDataPercentage => true;

		public IBulkMineralResultByWeight SourceWeightPercent { get; }

		public Dictionary<QSElement, ElementalDeportment> FullDeportment { get; }

		public string GetDataHeader()
		{
			return _title;
		}

		/// <summary>
		/// G17 keeps enough digits to round-trip a double.
		/// </summary>
		public string FormatString { get; } = "G17";

		public string SelectionDescription => "Element";
		public string ReportValueDescription => "Mineral";

		private static ColumnHeader[] Headers = new[]
		{
			new ColumnHeader("Sample", ColumnType.String),
			new ColumnHeader("Mineral", ColumnType.String),
			new ColumnHeader("Element", ColumnType.String),
			new ColumnHeader("Deportment %", ColumnType.Percentage)
		};
	    public IList<ColumnHeader> ColumnHeaders => Headers; 

	    public List<Color?> RowColours => throw new NotImplementedException("Dont need row colours for this report");

	    public List<string> GetUnits() => null;
		/// <summary>
		/// When the sample contains a region of interest, ":" and the title are appended to the
		/// sample name. Each element key is then selected in turn, rebuilding the grid each time.
		/// </summary>
		public List<IDenseRow> GetAllRows(string projectName, string tilesetName, string unused, bool containsRoi)
		{
			var sampleName = DataGridDenormalisedSourceExtensions.GetSeriesDescription(projectName, tilesetName);

			if (containsRoi)
				sampleName += ":" + _title;

			var rows = new List<IDenseRow>();
			foreach (var selectedElement in AvailableSelection)
			{
				AddRowsForElement(sampleName, rows, selectedElement);
			}
			return rows;
		}

		private void AddRowsForElement(string sampleName, List<IDenseRow> rows, QSElement selectedElement)
		{
			ChooseElement(selectedElement);
			// Guards the parallel-list invariant before indexing both lists by the same i.
			if (_headers.Count != _data.Count)
				throw new Exception($"Error calculating deportment - the number of minerals stored {_headers.Count} does not reflect the number of values {_data.Count}");
			// Grows the capacity once to fit this element's rows and never shrinks it.
			var neededCapacity = Math.Max(rows.Count + _headers.Count, rows.Capacity);
			rows.Capacity = neededCapacity;

			for (int i = 0; i < _headers.Count; i++)
			{
				var minerlHeader = _headers[i];
				var value = _data[i];
				if (value != 0)
					rows.Add(new DeportmentRow(sampleName, selectedElement, minerlHeader, value));
			}
		}

		/// <summary>
		/// Ties in either ordering resolve to whichever entry the collection enumerates first,
		/// since OrderByDescending is a stable sort.
		/// </summary>
		private static QSElement FindHeaviestElementFromHeavistMineral(IBulkMineralResultByWeight bulkMineralWeight)
		{
			if (!bulkMineralWeight.BulkValue.Any())
				 return QSPeriodicTable.GetElement(1);
            
			var mineralEntry = bulkMineralWeight.BulkValue.OrderByDescending(o=>o.Value).First().Key;
			var assay = mineralEntry.ElementalAssay;
			if (!assay.Any())
                return QSPeriodicTable.GetElement(1);
            return assay.OrderByDescending(o => o.Value).Select(o=>o.Key).First();
		}

	}
}
