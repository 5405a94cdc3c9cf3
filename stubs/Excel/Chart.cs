// Stand-in for Microsoft.Office.Interop.Excel (the Excel host program's COM interop): shapes, charts, axes, series and
// pivot tables keep what the report sets on them (titles, types, series ranges, scales, fields); nothing is drawn.
// Members Excel declares as object are dynamic, as the embedded interop types give them to the caller.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public class Shapes
    {
        private readonly Worksheet _sheet;
        public List<Shape> Items { get; } = new List<Shape>();

        internal Shapes(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public Shape AddChart(object XlChartType, object Left, object Top, object Width, object Height)
        {
            var shape = new Shape(new Chart(_sheet));
            Items.Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        internal Shape(Chart chart)
        {
            Chart = chart;
        }

        public Chart Chart { get; }
    }

    public class Chart
    {
        private readonly Dictionary<XlAxisType, Axis> _axes = new Dictionary<XlAxisType, Axis>();
        private readonly SeriesCollection _series;

        internal Chart(Worksheet sheet)
        {
            SourceSheet = sheet;
            _series = new SeriesCollection();
        }

        public Worksheet SourceSheet { get; }
        public XlChartType ChartType { get; set; }
        public XlRowCol PlotBy { get; set; }
        public bool HasTitle { get; set; }
        public string Title { get; set; }
        public Range SourceData { get; private set; }
        /// <summary>The chart sheet it was moved to by Location.</summary>
        public string SheetName { get; private set; }

        public void ChartWizard(object Source, object Gallery, object Format, object PlotBy, object CategoryLabels, object SeriesLabels,
            object HasLegend, object Title, object CategoryTitle, object ValueTitle, object ExtraTitle)
        {
            if (Source is Range range)
                SourceData = range;
            if (Gallery is XlChartType type)
                ChartType = type;
            if (Title is string title)
            {
                this.Title = title;
                HasTitle = true;
            }
        }

        public void SetSourceData(Range Source, object PlotBy)
        {
            SourceData = Source;
        }

        public dynamic Axes(object Type, object AxisGroup)
        {
            var type = (XlAxisType)Type;
            if (!_axes.TryGetValue(type, out var axis))
                _axes[type] = axis = new Axis();
            return axis;
        }

        public dynamic SeriesCollection(object Index = null)
        {
            if (Index is int i)
                return _series.Item(i);
            return _series;
        }

        /// <summary>Puts the chart on a chart sheet of that name.</summary>
        public Chart Location(XlChartLocation Where, object Name)
        {
            SheetName = (string)Name;
            return this;
        }
    }

    public class Axis
    {
        public bool HasMajorGridlines { get; set; }
        public bool HasMinorGridlines { get; set; }
        public bool HasTitle { get; set; }
        public AxisTitle AxisTitle { get; } = new AxisTitle();
        public XlScaleType ScaleType { get; set; } = XlScaleType.xlScaleLinear;
        public double MinimumScale { get; set; }
        public double MaximumScale { get; set; }
        public bool MinimumScaleIsAuto { get; set; } = true;
        public bool MaximumScaleIsAuto { get; set; } = true;
    }

    public class AxisTitle
    {
        public string Text { get; set; }
    }

    public class SeriesCollection : IEnumerable
    {
        public List<Series> Items { get; } = new List<Series>();

        public int Count => Items.Count;

        /// <summary>1-based, as in Excel.</summary>
        public Series Item(object Index) => Items[(int)Index - 1];

        public Series NewSeries()
        {
            var series = new Series(this);
            Items.Add(series);
            return series;
        }

        public IEnumerator GetEnumerator() => new List<Series>(Items).GetEnumerator();
    }

    public class Series
    {
        private readonly SeriesCollection _owner;

        internal Series(SeriesCollection owner)
        {
            _owner = owner;
        }

        public string Name { get; set; }
        public object Values { get; set; }
        public object XValues { get; set; }
        public XlChartType ChartType { get; set; }
        public Interior Interior { get; } = new Interior();

        public void Delete() => _owner.Items.Remove(this);
    }

    public class Interior
    {
        public object Color { get; set; }
    }

    public class PivotCaches
    {
        public PivotCache Create(XlPivotTableSourceType SourceType, object SourceData, object Version = null) => new PivotCache((Range)SourceData);
    }

    public class PivotCache
    {
        internal PivotCache(Range source)
        {
            Source = source;
        }

        public Range Source { get; }
    }

    public class PivotTables
    {
        public List<PivotTable> Items { get; } = new List<PivotTable>();

        public PivotTable Add(PivotCache PivotCache, object TableDestination, object TableName = null, object ReadData = null, object DefaultVersion = null)
        {
            var table = new PivotTable(PivotCache, (Range)TableDestination, TableName as string);
            Items.Add(table);
            return table;
        }
    }

    public class PivotTable
    {
        private readonly Dictionary<string, PivotField> _fields = new Dictionary<string, PivotField>();

        internal PivotTable(PivotCache cache, Range destination, string name)
        {
            Cache = cache;
            Destination = destination;
            Name = name;
        }

        public PivotCache Cache { get; }
        public Range Destination { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, PivotField> Fields => _fields;

        public dynamic PivotFields(object Index)
        {
            var name = (string)Index;
            if (!_fields.TryGetValue(name, out var field))
                _fields[name] = field = new PivotField(name);
            return field;
        }
    }

    public class PivotField
    {
        internal PivotField(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public XlPivotFieldOrientation Orientation { get; set; }
        public object Function { get; set; }
        public string NumberFormat { get; set; }
    }
}
