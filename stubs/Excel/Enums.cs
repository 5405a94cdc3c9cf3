// Stand-in for Microsoft.Office.Interop.Excel (the Excel host program's COM interop): the enumerations the report writer passes, with Excel's values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlScaleType { xlScaleLinear = -4132, xlScaleLogarithmic = -4133 }

    public enum XlChartLocation { xlLocationAsNewSheet = 1, xlLocationAsObject = 2, xlLocationAutomatic = 3 }

    public enum XlAxisType { xlCategory = 1, xlValue = 2, xlSeriesAxis = 3 }

    public enum XlAxisGroup { xlPrimary = 1, xlSecondary = 2 }

    public enum XlChartType { xlBarStacked100 = 59, xlXYScatter = -4169, xlXYScatterLines = 74 }

    public enum XlRowCol { xlRows = 1, xlColumns = 2 }

    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public enum XlPivotTableSourceType { xlDatabase = 1 }

    public enum XlPivotFieldOrientation { xlHidden = 0, xlRowField = 1, xlColumnField = 2, xlPageField = 3, xlDataField = 4 }
}
