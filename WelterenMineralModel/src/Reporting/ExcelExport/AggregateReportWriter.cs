/*
 * Builds an Excel workbook through COM interop from a set of project reports, gives each requested
 * report type its own worksheet or chart sheet, saves the file and then opens it. Save drives the
 * whole export: it checks that Excel is present, calls the Write methods in a fixed order while
 * reporting progress percentages, removes sheets that are not wanted, and saves. Tabular summaries
 * go through BuildReportTableForAllProjectsBeingExported, which merges every calculation set into
 * one table. Row-per-record data goes through WriteDenormalisedReportToNewSheet, whose
 * DenormalisedReportSummary records which columns hold the sample, series, X and Y values. The
 * size distribution code reads those rows back into per-series histograms that feed scatter charts
 * and a histogram sheet, and then clears the cached rows of the source sheet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using WelterenMineralModel.ExcelIO;
using Rendario.Applications.WelterenMineral.Utilities;
using Microsoft.Office.Interop.Excel;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MLA;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    public class AggregateReportWriter
    {
        /// <summary>
        /// Worksheet names. Excel rejects duplicate sheet names within one workbook, and
        /// DeleteSheets and the pivot and chart code look sheets up again by these names, so each
        /// must stay unique and must match the name it was created with.
        /// </summary>
        private const string ModalMineralogyAreaSheet = "Modal Mineralogy Area";
        private const string ModalMineralogyWeightSheet = "Modal Mineralogy Weight";
        private const string ElementalAssaySheet = "Elemental Assay";
        private const string DeportmentSheet = "Deportment";
        private const string DeportmentPivotTableSheet = "Deportment Pivot Table";
        private const string SamplePropertiesSheet = "Sample Properties";
        private const string ParticleSizeDistributionSheet = "PSD Data";
        private const string ParicleSizeDistributionHistogramSheet = "Particle Size Distribution 1";
        private const string ParticleSizeDistributionCharts = "Cumulative Size Distribution";
        private const string GrainSizeDistributionSheet = "GSD Data";
        private const string GrainSizeDistributionHistogramSheet = "Grain Size Distribution";
        private const string GrainSizeDistributionCharts = "Cumulative GSD";
        private const string FiducialDataDataSheet = "Fiducial Data";
        private const string MeasurementSummaryDataSheet = "Measurement Summary";

        /// <summary>
        /// Every Write method iterates this collection. Projects whose ParticleDataExportable flag
        /// is false are skipped wherever the particle-data check applies.
        /// </summary>
        private readonly IReadOnlyCollection<ProjectReport> _projectsToExport;
        /// <summary>
        /// When this is false, the PSD and GSD data sheets are still built, because the charts and
        /// histograms read their rows. CleanupAndRemoveUnusedSheets then deletes those sheets, and
        /// WriteDenormalisedReportToNewSheet does not flush them to Excel.
        /// </summary>
        private readonly bool _exportAllParticlesAndGrainTables;

        private readonly bool _renderParticleOrGrainSizeDistributionCharts;

        /// <summary>
        /// Sheet names for the liberation and locking reports, built once for area-based data and
        /// once for free-surface data.
        /// </summary>
        private string LiberationArea => "Liberation Area%";
        private string LockingDataSheetArea => "Locking Summary Area%";
        private string LockingDetailsDataSheetArea => "Locking Details Area%";
        private string LiberationFreeSurface => "Liberation Free Surface%";
        private string LockingDataSheetFreeSurface => "Locking Summary Free Surface%";
        private string LockingDetailsDataSheetFreeSurface => "Locking Details Free Surface%";

        /// <summary>
        /// Number of bins used for the linear liberation histograms over 0..1 and for the dynamic
        /// log-spaced size histograms. The sieve-spaced bin styles ignore this value.
        /// </summary>
        public int HistogramBins { get; set; } = 20;
        /// <summary>
        /// Passed to FlushToExcel and to the range-address helpers, so the histogram data and the
        /// chart series that point at it share the same orientation.
        /// </summary>
        public bool TransposeSizeDistributionWorksheets { get; set; }
        public bool ExportLiberationByArea { get; set; }
        public bool ExportLiberationByFreeSurface { get; set; } = true;
        public bool ExportParticleAndGrains { get; set; } = true;
        /// <summary>
        /// Chooses the bin layout in CreateHistogramForRange. Any value not listed there falls back
        /// to log-spaced bins.
        /// </summary>
        public SizeDistributionBinStyle SizeDistributionBinType { get; set; }
        /// <summary>
        /// Flags that select which report groups Save writes. Particle and grain size distribution,
        /// liberation and locking are also gated by the separate boolean properties above.
        /// </summary>
        public RequestedExcelReports ReportsToExport { get; set; } = new RequestedExcelReports();
        /// <summary>
        /// Upper limit on series in a single chart. Charts whose series count reaches this limit
        /// are skipped rather than truncated, except in AddHistogramChart, where the count check
        /// also stops adding series.
        /// </summary>
        private static int MaxExcelSeriesPerChart => 255;

        /// <summary>
        /// Stores the inputs only. No Excel work happens until Save is called.
        /// </summary>
        public AggregateReportWriter(IReadOnlyCollection<ProjectReport> projectsToExport, bool exportAllParticlesAndGrains)
        {
            _projectsToExport = projectsToExport;
            _exportAllParticlesAndGrainTables = exportAllParticlesAndGrains;
        }

        /// <summary>
        /// The progress callback can be null. It receives increasing percentages from 0 to 100,
        /// with fixed values for each report step, so callers can drive a progress bar from it.
        /// </summary>
        public void Save(string filename, Action<int> exportProgress)
        {
            exportProgress?.Invoke(0);
            var workbookExported = false;

            // Returns without any further progress report when Excel is unavailable, so the
            // callback ends at 0 and no file is created.
            if (!ExcelApplication.ExcelInstalled.Item1)
            {
                return;
            }

            exportProgress?.Invoke(5);

            using (var excelApplication = new ExcelApplication())
            {
                exportProgress?.Invoke(10);
                try
                {
                    // Creates or truncates the target file and holds it with FileShare.None while
                    // the sheets are built. This makes an unwritable or locked path fail before
                    // any work is done. The stream is disposed on leaving this block, before the
                    // finally block deletes the file and saves over it.
                    using (new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        if (ReportsToExport.ModalMineralogy)
                        {
                            WriteModalMineralogyByArea(exportProgress, excelApplication);
                            WriteModalMineralogyByWeight(exportProgress, excelApplication);
                        }

                        if (ReportsToExport.ElementalAssay)
                        {
                            WriteElementalAssay(exportProgress, excelApplication);
                        }

                        if (ReportsToExport.Deportment)
                        {
                            WriteElementDeportment(exportProgress, excelApplication);
                        }

                        // Size distributions are written only when particle and grain export is
                        // enabled. GrainSizeDistribution also receives the filename, because the
                        // EMS spectrum paths and the row contents are derived from it.
                        if (ExportParticleAndGrains)
                        {
                            if (ReportsToExport.ParticleSizeDistribution)
                            {
                                WriteParticleSizeDistribution(exportProgress, excelApplication);
                            }

                            if (ReportsToExport.GrainSizeDistribution)
                            {
                                WriteGrainSizeDistribution(exportProgress, excelApplication, filename);
                            }
                        }

                        if (ExportLiberationByArea)
                        {
                            if (ReportsToExport.Liberation)
                            {
                                WriteParticleLiberationByArea(exportProgress, excelApplication);
                            }
                            if (ReportsToExport.Locking)
                            {
                                WriteParticleLockingByArea(exportProgress, excelApplication);
                            }
                        }

                        if (ExportLiberationByFreeSurface)
                        {
                            if (ReportsToExport.Liberation)
                            {
                                WriteParticleLiberationByFreeSurface(exportProgress, excelApplication);
                            }
                            if (ReportsToExport.Locking)
                            {
                                WriteParticleLockingByFreeSurface(exportProgress, excelApplication);
                            }
                        }

                        if(ReportsToExport.SampleProperties)
                        {
                            WriteBulkSampleProperties(exportProgress, excelApplication);
                        }

                        if(ReportsToExport.FiducialStageData)
                        {
                            WriteFiducialData(exportProgress, excelApplication);
                        }

                        if(ReportsToExport.AcquisitionSummary)
                        {
                            WriteAcquisitionSummary(exportProgress, excelApplication);
                        }

                        // Runs after every report sheet exists, so the sheet removal here sees the
                        // final sheet list.
                        CleanupAndRemoveUnusedSheets(exportProgress, excelApplication);
                    }
                }
                finally
                {
                    // Runs even when a report step throws, so the partly built workbook is still
                    // saved and closed. The exception then propagates past the next line.
                    FlushAllContentsToExcel(filename, excelApplication);
                }
                // Reached only when no exception escaped, so the file is opened only after a
                // complete export.
                workbookExported = true;
                exportProgress?.Invoke(95);

            }

            // Process.Start on a file path opens it with its associated application, normally
            // Excel.
            if (File.Exists(filename) && workbookExported)
            {
                Process.Start(filename);
            }

            exportProgress?.Invoke(100);
        }

        /// <summary>
        /// The acquisition summary does not depend on particle data being exportable in any special
        /// way. Every row is written and none of its X values are excluded from the range.
        /// </summary>
        private void WriteAcquisitionSummary(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            WriteDenormalisedReportToNewSheet(excelApplication, cs => cs.MeasurementSummaryDataSource,
                MeasurementSummaryDataSheet, null, true, true, d => false);
            exportProgress?.Invoke(92);
        }

        /// <summary>
        /// Deletes the empty file created by Save's FileStream and then saves the active workbook
        /// to the same path. Without the delete, SaveAs would hit an existing file. Closing the
        /// workbook afterwards releases Excel's hold on it.
        /// </summary>
        private static void FlushAllContentsToExcel(string filename, ExcelApplication excelApplication)
        {
            File.Delete(filename);
            excelApplication.ActiveWorkbook.SaveAs(filename, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            excelApplication.ActiveWorkbook.Close(Type.Missing, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// Removes the size distribution data sheets when full tables were not requested. It then
        /// deletes the workbook's first sheet only when at least one other sheet remains, because
        /// Excel will not let a workbook lose its last sheet. The new first sheet is activated so
        /// the workbook opens on a report.
        /// </summary>
        public void CleanupAndRemoveUnusedSheets(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            if (!_exportAllParticlesAndGrainTables)
            {
                DeleteSheets(excelApplication, new[] { ParticleSizeDistributionSheet, GrainSizeDistributionSheet });
            }

            if (excelApplication.ActiveWorkbook.Sheets.Count > 1)
            {
                excelApplication.ActiveWorkbook.Sheets[1].Delete();
                excelApplication.ActiveWorkbook.Sheets[1].Activate();
            }
            exportProgress?.Invoke(90);
        }

        /// <summary>
        /// Sample properties are written as a plain table without the stacked bar chart that the
        /// modal and assay reports receive.
        /// </summary>
        public void WriteBulkSampleProperties(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            WriteReportToNewSheet(excelApplication, cs => cs.Properties, SamplePropertiesSheet, false);
            exportProgress?.Invoke(85);
        }

        /// <summary>
        /// Writes the summary sheet and then the details sheet, each through the denormalised path
        /// with every project included. The three progress values let the area and free-surface
        /// variants occupy consecutive progress ranges.
        /// </summary>
        private void WriteParticleLockingImpl(Action<int> exportProgress, int startProgress, int intermediateProgress, int finalProgress,
            ExcelApplication excelApplication, string summaryTabName, string detailsTabName,
            Func<CalculationSet, LockingSummaryDenormalisedSource> summaryReport,
            Func<CalculationSet, LockingDetailsDenormalisedSource> detailsReport)
        {
            exportProgress?.Invoke(startProgress);

            WriteDenormalisedReportToNewSheet(excelApplication, cs => summaryReport(cs), summaryTabName, null, true, true, d => false);

            exportProgress?.Invoke(intermediateProgress);

            WriteDenormalisedReportToNewSheet(excelApplication, cs => detailsReport(cs), detailsTabName, null,
                true, true, d => false);

            exportProgress?.Invoke(finalProgress);
        }

        /// <summary>
        /// The area variant reports 70, 74 and 76, and the free-surface variant continues at 76, 78
        /// and 80, so progress stays monotonic when both run.
        /// </summary>
        public void WriteParticleLockingByArea(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            WriteParticleLockingImpl(exportProgress, 70, 74, 76, excelApplication, LockingDataSheetArea, LockingDetailsDataSheetArea,
                cs => cs.LockingSummaryReportArea, cs => cs.LockingDetailsReportArea);
        }

        public void WriteParticleLockingByFreeSurface(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            WriteParticleLockingImpl(exportProgress, 76, 78, 80, excelApplication, LockingDataSheetFreeSurface, LockingDetailsDataSheetFreeSurface,
                cs => cs.LockingSummaryReportFreeSurface, cs => cs.LockingDetailsReportFreeSurface) ;
        }

        /// <summary>
        /// Wraps the liberation histogram writer with a progress value before and after. The
        /// selector chooses either the area or the free-surface liberation source for each
        /// calculation set.
        /// </summary>
        private void WriteParticleLiberationImpl(Action<int> exportProgress, int startProgress, int endProgress, ExcelApplication excelApplication, string excelTabName, Func<CalculationSet, LiberationDenormalisedSource> liberationFunc)
        {
            exportProgress?.Invoke(startProgress);

            WriteParticleLiberationHistogramReport(excelApplication, 
                cs => liberationFunc(cs), excelTabName);
            exportProgress?.Invoke(endProgress);
        }

        public void WriteParticleLiberationByArea(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            WriteParticleLiberationImpl(exportProgress, 67, 68, excelApplication, LiberationArea, cs => cs.LiberationReportArea);
        }

        public void WriteParticleLiberationByFreeSurface(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            WriteParticleLiberationImpl(exportProgress, 68, 69, excelApplication, LiberationFreeSurface, cs => cs.LiberationReportFreeSurface);
        }

        /// <summary>
        /// Fiducial data uses the same all-rows denormalised writer as the acquisition summary.
        /// </summary>
        public void WriteFiducialData(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            WriteDenormalisedReportToNewSheet(excelApplication, cs => cs.FiducialData, FiducialDataDataSheet, null, true, true, d => false);
            exportProgress?.Invoke(90);
        }

        /// <summary>
        /// The grain data sheet is built first. A null summary means no calculation set produced
        /// rows, and then nothing else is written. The order that follows matters: spectra are
        /// saved to disk, the cumulative chart and histograms are read from the cached sheet rows,
        /// the histogram sheet is written, and only then is the cache cleared.
        /// </summary>
        public void WriteGrainSizeDistribution(Action<int> exportProgress, ExcelApplication excelApplication, string excelFilename)
        {
            // Zero X values are excluded from the axis range, which keeps a logarithmic axis
            // usable.
            var reportSummary = WriteDenormalisedReportToNewSheet(excelApplication, cs => cs.GrainStatistics, 
                GrainSizeDistributionSheet, excelFilename, _exportAllParticlesAndGrainTables, true, d => d == 0 );

            exportProgress?.Invoke(55);
            if(reportSummary == null)
            {
                return;
            }

            // Long-count spectra are written as separate files next to the workbook, with paths
            // derived from the export filename.
            WriteLongCountGrainSpectrumToEms(excelFilename);

            exportProgress?.Invoke(60);
            var histograms = WriteCumulativeChartSummary(excelApplication, reportSummary, "Grain Size", "Percentage", GrainSizeDistributionHistogramSheet, GrainSizeDistributionCharts, _renderParticleOrGrainSizeDistributionCharts, TransposeSizeDistributionWorksheets);

            exportProgress?.Invoke(65);
            WriteHistogram(excelApplication, histograms, TransposeSizeDistributionWorksheets, "Grain Size", "Percentage",
                GrainSizeDistributionHistogramSheet, GrainSizeDistributionHistogramSheet, XlScaleType.xlScaleLogarithmic);
            exportProgress?.Invoke(67);
            // Must come last, because the cumulative chart and histogram steps above read their
            // data from this sheet's writer.
            ReleaseCachedDataForMemoryPressure(excelApplication, reportSummary.SourceWorksheetIndex);
        }

        /// <summary>
        /// Walks every exportable project and every calculation set that has grain statistics, and
        /// saves a spectrum only for grains flagged as long-count.
        /// </summary>
        private void WriteLongCountGrainSpectrumToEms(string excelExportFileName)
        {
            foreach (var project in _projectsToExport)
            {
                if (!project.Project.ParticleDataExportable)
                {
                    continue;
                }

                foreach (var calculationSet in project.ReportData)
                {
                    if (calculationSet.GrainStatistics == null)
                    {
                        continue;
                    }

                    foreach (var grain in calculationSet.GrainStatistics.Grains)
                    {
                        if (grain.IsLongCount)
                        {
                            WriteEmsSpectrumToDisk(excelExportFileName, grain);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The spectrum filename comes from the grain itself, based on the workbook path. Its
        /// parent directories are created first so that SaveAs does not fail on a missing folder.
        /// </summary>
        private void WriteEmsSpectrumToDisk(string excelExportFileName, GrainMorphologyDenormalisedSource.GrainMineralArea grain)
        {
            var emsFilename = grain.GetSpectrumFilename(excelExportFileName);
            Rendario.Applications.WelterenMineral.Utils.FileHelpers.PathEx.CreateDirectoryAndAllRequiredParentDirectoriesForFile(emsFilename);
            grain.LongCountSpectrum.SaveAs(emsFilename);
        }

        /// <summary>
        /// Same flow as the grain size distribution, minus the spectrum files. The histogram sheet
        /// uses the PSD histogram name, and the cumulative chart sheet uses the cumulative size
        /// distribution name.
        /// </summary>
        public void WriteParticleSizeDistribution(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            var reportSummary = WriteDenormalisedReportToNewSheet(excelApplication, cs => cs.ParticleStatistics, ParticleSizeDistributionSheet, null, _exportAllParticlesAndGrainTables, true, d => d == 0);
            exportProgress?.Invoke(40);

            if(reportSummary == null)
            {
                return;
            }

            var histograms = WriteCumulativeChartSummary(excelApplication, reportSummary, "Particle Size", "Percentage", "Particle Size Distribution", ParticleSizeDistributionCharts, _renderParticleOrGrainSizeDistributionCharts, TransposeSizeDistributionWorksheets);

            exportProgress?.Invoke(45);
            this.WriteHistogram(excelApplication, histograms, TransposeSizeDistributionWorksheets, "Particle Size", "Percentage",
                "Particle Size Distribution", ParicleSizeDistributionHistogramSheet, XlScaleType.xlScaleLogarithmic);
            exportProgress?.Invoke(50);
            ReleaseCachedDataForMemoryPressure(excelApplication, reportSummary.SourceWorksheetIndex);
        }
        
        /// <summary>
        /// The denormalised deportment sheet is also the pivot table's source range, so the pivot
        /// can only be built once that sheet exists. It is built only when rows were written. All
        /// projects are included regardless of particle data.
        /// </summary>
        public void WriteElementDeportment(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            var reportSummary = WriteDenormalisedReportToNewSheet(excelApplication, cs => cs.ElementalDeportment, DeportmentSheet, null, true, false, d => false);

            if(reportSummary != null)
            {
                exportProgress?.Invoke(30);
                this.WritePivotTable(excelApplication, reportSummary.ColumnHeaders, DeportmentSheet, DeportmentPivotTableSheet);
                exportProgress?.Invoke(35);
            }

        }

        /// <summary>
        /// Assay values become a table with one column per calculation set, plus a 100% stacked bar
        /// chart.
        /// </summary>
        public void WriteElementalAssay(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            this.WriteReportToNewSheet(excelApplication, cs => cs.Assay, ElementalAssaySheet, true);
            exportProgress?.Invoke(25);
        }

        public void WriteModalMineralogyByWeight(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            this.WriteReportToNewSheet(excelApplication, cs => cs.ModalWeight, ModalMineralogyWeightSheet, true);
            exportProgress?.Invoke(20);
        }

        public void WriteModalMineralogyByArea(Action<int> exportProgress, ExcelApplication excelApplication)
        {
            this.WriteReportToNewSheet(excelApplication, cs => cs.ModalArea, ModalMineralogyAreaSheet, true);
            exportProgress?.Invoke(15);
        }


        /// <summary>
        /// Clears the cached rows held by the source sheet's writer once the charts and histograms
        /// have consumed them, to reduce memory use during the rest of the export.
        /// </summary>
        private void ReleaseCachedDataForMemoryPressure(ExcelApplication excelApplication, int sourceWorksheetIndex)
        {
            var sheetIndex = sourceWorksheetIndex;
            var worksheet = excelApplication.Sheets(sheetIndex);
            excelApplication.GetWorksheetWriter(worksheet).Clear();
        }

        /// <summary>
        /// Looks each sheet up by name and deletes it through the application wrapper.
        /// </summary>
        private static void DeleteSheets(ExcelApplication excelApplication, IEnumerable<string> excelSheetsToRemove)
        {
            foreach (var sheetName in excelSheetsToRemove)
            {
                var worksheet = excelApplication.FindWorksheetByName(sheetName);
                excelApplication.DeleteWorkSheet(worksheet);
            }
        }

        /// <summary>
        /// One contiguous block of source-sheet rows that share a sample name and series name.
        /// StartRow is inclusive and FinalRow is the first row after the block.
        /// </summary>
        class IndividualSeries
        {
            public int StartRow { get; set; }
            public int FinalRow { get; set; }
            public string SeriesName { get; set; }
            public string SampleName { get; set; }
            public string MineralName { get; set; }
            public string TilesetName { get; set; }
            public HistogramNonLinear SeriesHistogram { get; set; }
        }

        /// <summary>
        /// Labels written into the first four columns of a histogram row. It has no equality
        /// override, so two keys are equal only when they are the same instance. Every series added
        /// to a dictionary therefore keeps its own entry, even when the names repeat.
        /// </summary>
        class HistogramKey
        {
            public string ExcelSeriesName { get; set; }
            public string MapsProjectName { get; set; }
            public string MapsTilesetName { get; set; }
            public string MineralName { get; set; }
        }

        /// <summary>
        /// The histogram sheet layout: four label columns (Sample, Maps Project, Tileset, Mineral)
        /// followed by one column per bin. That is why data starts at column 5 and the series name
        /// is read from column 1.
        /// </summary>
        static class HistogramDataWriter
        {
            public const int FirstColumnOfData = 5;
            public const int ExcelSeriesColumn = 1;
            public static void WriteHistogramColumnHeaders(ExcelWorkSheetWriter writer, HistogramKey rowHeader)
            {
                writer.WriteField(rowHeader.ExcelSeriesName);
                writer.WriteField(rowHeader.MapsProjectName);
                writer.WriteField(rowHeader.MapsTilesetName);
                writer.WriteField(rowHeader.MineralName);
            }

            /// <summary>
            /// Header row: four bold labels followed by the bin X values. The chart code later uses
            /// this row as the X range of every series.
            /// </summary>
            public static void WriteHistogramHeaderRow(ExcelWorkSheetWriter writer, IEnumerable<double> histogramBins)
            {
                writer.WriteFieldBold("Sample");
                writer.WriteFieldBold("Maps Project");
                writer.WriteFieldBold("Tileset");
                writer.WriteFieldBold("Mineral");
                foreach (var histogramRow in histogramBins)
                {
                    writer.WriteField(histogramRow);
                }
                writer.WriteLine();
            }

            /// <summary>
            /// Writes each bin as a percentage of the row total. For example, Y = [1, 3] gives a
            /// total of 4 and writes 25 and 75. DivideSafely handles a total of zero.
            /// </summary>
            public static void WriteHistogramRowData(ExcelWorkSheetWriter writer, HistogramNonLinear histogram)
            {
                var total = histogram.Y.Sum();
                foreach (var entry in histogram.Y)
                {
                    var percent = MathHelpers.DivisionHelper.DivideSafely(entry, total) * 100.0;
                    writer.WriteField(percent);
                }
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Gathers the chosen liberation source from every exportable calculation set into one
        /// collection. It computes an aggregated histogram with HistogramBins linear bins over 0 to
        /// 1 and writes one row per aggregated histogram. It then adds a scatter chart over the bin
        /// columns.
        /// </summary>
        private void WriteParticleLiberationHistogramReport(
            ExcelApplication excelApplication,
            Func<CalculationSet, IDataHistogramSource> dataSelector, string liberationHistogramSheet)
        {
            var container = new HistogramCollectionSource();
            foreach (var project in _projectsToExport)
            {
                if (project.Project.ParticleDataExportable)
                {
                    foreach (var calculationSet in project.ReportData)
                    {
                        var s = dataSelector(calculationSet);
                        if (s != null)
                        {
                            var rk = new HistogramCollectionSource.ReportKey()
                            {
                                ProjectName = project.Project.DisplayName,
                                TilesetName = project.Project.TilesetName
                            };
                            container.Reports[rk] = s;
                        }
                    }
                }
            }

            // With no sources, no sheet is created at all.
            if (!container.Reports.Any())
            {
                return;
            }

            var histogramReport = container.ComputeAggregatedHistogramReport(HistogramBins, Rendario.Applications.WelterenMineral.Utils.Collections.ArrayFactory.HistogramBinSpacing.Linear, 0, 1);
            var worksheet = excelApplication.AddWorkSheet();
            worksheet.Name = liberationHistogramSheet;
            var writer = excelApplication.GetWorksheetWriter(worksheet);

            // The flag is set when the first row is written. It triggers the single header row,
            // taken from the first report, and also tells the code after the loop whether anything
            // was written.
            bool first = false;
            foreach (var histogramExportRow in histogramReport)
            {
                if (!first)
                {
                    first = true;
                    container.Reports.First().Value.HeaderRow.ForEach(writer.WriteFieldBold);
                    writer.WriteLine();
                }

                foreach (var h in histogramExportRow.HeaderColumns)
                {
                   writer.WriteField(h);
                }

                foreach(var d in histogramExportRow.Data.Y)
                {
                    writer.WritePercentage(d);
                }
                writer.WriteLine();

            }
            // An empty aggregate leaves the named sheet in place, without flushing, filtering or a
            // chart.
            if (!first)
            {
                return;
            }
            writer.FlushToExcel();
            writer.AddWorksheetSortFilter();
            writer.AutoFitSheetColumns();

            string chartTitle = "Liberation By Area";
            string yAxisLabel = "Mineral Weight%";
            string xAxisLabel = "Liberation Report";
            var scaleType = XlScaleType.xlScaleLinear;
            // The container reports where its histogram values begin, after its own header
            // columns, so the series ranges skip the label columns.
            var firstColumnOfData = container.FirstDataColumn;
            AddHistogramChart(excelApplication, worksheet, liberationHistogramSheet + "chart", chartTitle, yAxisLabel, xAxisLabel,
                firstColumnOfData, scaleType, false);
        }

        /// <summary>
        /// The series, tileset and mineral columns are optional in a report. A missing column reads
        /// as an empty string, so the name building below treats the column as blank.
        /// </summary>
        private static string GetValueOrEmpty(ExcelWorkSheetWriter sheet, int row, int? column)
        {
            if (column.HasValue)
            {
                return sheet.AsString(row, column.Value);
            }

            return string.Empty;
        }

        /// <summary>
        /// Starting at currentSeries.StartRow, reads rows until the sample name or series name
        /// changes or the sample becomes blank. It adds each row with a parseable, positive Y to
        /// the series histogram and widens minValue and maxValue from the X values. It returns null
        /// when the start row has neither a sample nor a series name, which ends the scan in
        /// FindPlotSeriesFromWorksheet.
        /// </summary>
        private IndividualSeries FindXySeriesFromSheet(ExcelWorkSheetWriter sourceSheet, DenormalisedReportSummary reportSummary,
            IndividualSeries currentSeries, ref double minValue, ref double maxValue)
        {
            var sampleName = sourceSheet.AsString(currentSeries.StartRow, reportSummary.SampleColumnIndex);
            var seriesName = GetValueOrEmpty(sourceSheet, currentSeries.StartRow, reportSummary.SeriesColumnIndex);
            var tilesetName = GetValueOrEmpty(sourceSheet, currentSeries.StartRow, reportSummary.TilesetColumnIndex);
            var mineralName = GetValueOrEmpty(sourceSheet, currentSeries.StartRow, reportSummary.MineralColumnIndex);

            if (string.IsNullOrEmpty(sampleName) && string.IsNullOrEmpty(seriesName))
            {
                return null;
            }

            // Produces "Sample" or "Sample:Series". BuildSeriesPlotDescription builds the same
            // form for the chart series names.
            currentSeries.SeriesName = string.Format("{0}{1}", sampleName, string.IsNullOrEmpty(seriesName) ? string.Empty : ":" + seriesName);
            currentSeries.SampleName = sampleName;
            currentSeries.MineralName = mineralName;
            currentSeries.TilesetName = tilesetName;

            // The loop runs to one row beyond StoredRows, so the row just after the data is read
            // and, being blank, ends the block.
            var currentRow = currentSeries.StartRow; 
            for (; currentRow <= sourceSheet.StoredRows + 1; ++currentRow)
            {
                var currentSampleName = sourceSheet.AsString(currentRow, reportSummary.SampleColumnIndex);
                var currentSeriesName = GetValueOrEmpty(sourceSheet, currentRow, reportSummary.SeriesColumnIndex);
                if (string.IsNullOrEmpty(currentSampleName) || (!string.IsNullOrEmpty(seriesName) && string.IsNullOrEmpty(currentSeriesName)))
                {
                    break;
                }

                // A change in either name closes the block. For example, rows 2 to 6 for sample A
                // followed by sample B at row 7 gives FinalRow 7.
                if (currentSampleName != sampleName || currentSeriesName != seriesName)
                {
                    break;
                }

                var xString = sourceSheet.AsString(currentRow, reportSummary.XColumnIndex);
                double dataX;
                if (string.IsNullOrEmpty(xString) || !double.TryParse(xString, out dataX))
                {
                    continue;
                }

                var yString = sourceSheet.AsString(currentRow, reportSummary.NonCumulativeYColumn);
                double dataY;
                if (string.IsNullOrEmpty(yString) || !double.TryParse(yString, out dataY))
                {
                    continue;
                }

                // Rows with a zero or negative amount are left out of the histogram but still lie
                // inside the block's row range, so they still appear in the cumulative chart
                // series.
                if (dataY <= 0)
                {
                    continue;
                }


                minValue = Math.Min(minValue, dataX);
                maxValue = Math.Max(maxValue, dataX);
                currentSeries.SeriesHistogram.AddValue((float)dataX, dataY);
            } 

            // currentRow is the first row not in the block, which is where the next block starts.
            // GetColumnSeriesRangeStrings subtracts 1 to get the last data row.
            currentSeries.FinalRow = currentRow;
            return currentSeries;

        }

        /// <summary>
        /// Compares every histogram with the first one by X length, first and last X values and Y
        /// length, and rejects any with no X values. The histogram sheet puts all rows under a
        /// single bin header row, so they must match. The caller must pass a non-empty dictionary,
        /// because First throws otherwise.
        /// </summary>
        private static bool ValidateAllHistogramDataIsTheSameSize<T>(Dictionary<T, HistogramNonLinear> featureHistograms)
        {
            var firstXValues = featureHistograms.First().Value.X.ToList();
            foreach (var kvp in featureHistograms)
            {
                var xseries = kvp.Value.X;
                if (!xseries.Any())
                {
                    return false;
                }
                if (xseries.Length != firstXValues.Count)
                {
                    return false;
                }
                if (xseries.First() != firstXValues.First() || xseries.Last() != firstXValues.Last())
                {
                    return false;
                }
                if (kvp.Value.Y.Length != featureHistograms.First().Value.Y.Length)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false when there is nothing to write or the histograms disagree in shape. A null
        /// from AddXyScatterChartCumulativeDistribution, caused by too many series, therefore
        /// produces no histogram sheet content and no chart.
        /// </summary>
        private static bool AddHistogramSheet(ExcelWorkSheetWriter writer, Dictionary<HistogramKey, HistogramNonLinear> featureHistograms, bool transposeExcelReports)
        {
            if (featureHistograms == null || !featureHistograms.Any())
            {
                return false;
            }

            if (!ValidateAllHistogramDataIsTheSameSize(featureHistograms))
            {
                return false;
            }

            // The first histogram's X values are used as the shared bin header. The validation
            // above makes them representative for every row.
            var bins = featureHistograms.First().Value.X;
            HistogramDataWriter.WriteHistogramHeaderRow(writer, bins);
            foreach (var h in featureHistograms)
            {
                HistogramDataWriter.WriteHistogramColumnHeaders(writer, h.Key);
                HistogramDataWriter.WriteHistogramRowData(writer, h.Value);
            }

            // The sort filter is added only in the normal orientation. A transposed sheet has its
            // labels down the first column instead of across a header row.
            writer.FlushToExcel(transposeExcelReports);
            if (!transposeExcelReports)
            {
                writer.AddWorksheetSortFilter();
            }

            writer.AutoFitSheetColumns();
            return true;
        }

        /// <summary>
        /// Splits the source sheet into consecutive sample/series blocks, starting at row 2 below
        /// the header row. Each block gets a fresh histogram spanning the report's overall X range.
        /// The returned list follows sheet order.
        /// </summary>
        private List<IndividualSeries> FindPlotSeriesFromWorksheet(ExcelApplication excelApplication, ExcelWorkSheetWriter sourceWriter, DenormalisedReportSummary reportSummary, Func<double, double, int, HistogramNonLinear> histogramFactory)
        {
            var xySeries = new List<IndividualSeries>();
            double minValue = double.PositiveInfinity;
            double maxValue = double.NegativeInfinity;
            // Infinite bounds mean no X value ever updated the range, for example when every X was
            // zero and skipped. UpdateRange(0) gives the histogram factory finite bounds.
            if (double.IsInfinity(reportSummary.MinimumValue) || double.IsInfinity(reportSummary.MaximumValue))
            {
                reportSummary.UpdateRange(0);
            }
            var currentSeries = new IndividualSeries()
            {

                StartRow = 2,
                FinalRow = 0,
                SeriesName = null,
                SeriesHistogram = histogramFactory(reportSummary.MinimumValue, reportSummary.MaximumValue, HistogramBins),
            };

            currentSeries = FindXySeriesFromSheet(sourceWriter, reportSummary, currentSeries, ref minValue, ref maxValue);
            while (currentSeries != null)
            {
                xySeries.Add(currentSeries);
                // The next block begins at the row that ended the previous one, so no row is read
                // twice or skipped.
                var currentRow = currentSeries.FinalRow;
                currentSeries = new IndividualSeries()
                {
                    StartRow = currentRow,
                    FinalRow = 0,
                    SeriesName = null,
                    SeriesHistogram = histogramFactory(reportSummary.MinimumValue, reportSummary.MaximumValue, HistogramBins),

                };
                currentSeries = FindXySeriesFromSheet(sourceWriter, reportSummary, currentSeries, ref minValue, ref maxValue);
            }

            return xySeries;
        }

        /// <summary>
        /// Turns each plot series into a histogram keyed by its labels and, when exporting to
        /// Excel, into a line on one XY scatter chart. The chart is then moved to its own chart
        /// sheet. Histograms are collected even when no chart is drawn.
        /// </summary>
        private Dictionary<HistogramKey, HistogramNonLinear> AddXyScatterChartCumulativeDistribution(ExcelApplication excelApplication, Worksheet sourceWorksheet,
            DenormalisedReportSummary reportSummary, string destinationSheetName,
            List<IndividualSeries> plotSeries, string xAxisLabel, string yAxisLabel, string chartTitle, bool exportDataToExcel)
        {
            var featureHistograms = new Dictionary<HistogramKey, HistogramNonLinear>();
            var sourceSheetName = sourceWorksheet.Name;
            // Null is returned when a chart would reach the 255-series limit. The histogram sheet
            // is then skipped too, because AddHistogramSheet rejects null.
            if (exportDataToExcel && plotSeries.Count >= MaxExcelSeriesPerChart)
            {
                return null;
            }

            // When not exporting, the wrapper holds null, and every use of excelChart.Value below
            // is guarded by exportDataToExcel.
            using (var excelChart = new DisposableComObject<Microsoft.Office.Interop.Excel.Chart>(exportDataToExcel ? CreateExcelXyScatterChart(excelApplication, sourceSheetName, xAxisLabel, yAxisLabel, chartTitle, false) : null))
            {

                bool validSeries = false;
                foreach (var series in plotSeries)
                {
                    validSeries = true;
                    if (exportDataToExcel)
                    {
                        AddSeriesToExistingChart(excelApplication, excelChart.Value, reportSummary, series.StartRow,
                            series.FinalRow, sourceWorksheet);
                    }
                    var key = new HistogramKey()
                    {
                        ExcelSeriesName = series.SeriesName,
                        MapsProjectName = series.SampleName,
                        MapsTilesetName = series.TilesetName,
                        MineralName = series.MineralName
                    };
                    featureHistograms[key] = series.SeriesHistogram;
                }

                // Axis limits are set only when at least one series was added. The Y axis is fixed
                // to 0..1 because the cumulative column holds fractions.
                if (exportDataToExcel)
                {
                    if (validSeries)
                    {
                        SetXaxisExtents(excelChart.Value, reportSummary.MinimumValue, reportSummary.MaximumValue, XlScaleType.xlScaleLogarithmic);
                        SetYaxisExtents(excelChart.Value, 0, 1);
                    }

                    // Moves the chart from the source sheet onto a new chart sheet with the
                    // requested name.
                    excelChart.Value.Location(XlChartLocation.xlLocationAsNewSheet, destinationSheetName);

                }
            }
            return featureHistograms;
        }

        /// <summary>
        /// Sets the scale type and then fixes both bounds, but only when minValue does not exceed
        /// maxValue. Otherwise Excel keeps its automatic bounds, which also covers an empty range
        /// where min is +infinity and max is -infinity.
        /// </summary>
        private static void SetAxisExtents(dynamic axis, XlScaleType scaleType, double minValue, double maxValue)
        {
            axis.ScaleType = scaleType;
            if (minValue <= maxValue)
            {
                axis.MaximumScaleIsAuto = false;
                axis.MinimumScaleIsAuto = false;
                axis.MaximumScale = maxValue;
                axis.MinimumScale = minValue;
            }
        }

        /// <summary>
        /// A logarithmic axis needs a positive minimum, so the lower bound is rounded down to a
        /// power of ten. For example, 3.7 has log10 0.57, which floors to 0, giving 1; 0.045 has
        /// log10 -1.35, which floors to -2, giving 0.01. A minimum of zero or below first becomes
        /// 1e-10.
        /// </summary>
        private static void SetXaxisExtents(Microsoft.Office.Interop.Excel.Chart excelChart, double minValue, double maxValue, XlScaleType scaleType)
        {
            if (scaleType == XlScaleType.xlScaleLogarithmic)
            {
                if (minValue <= 0)
                {
                    minValue = 0.0000000001;
                }
                minValue = Math.Pow(10, Math.Floor(Math.Log10(minValue)));
            }

            SetAxisExtents(excelChart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary), scaleType, minValue, maxValue);
        }

        private static void SetYaxisExtents(Microsoft.Office.Interop.Excel.Chart excelChart, double minValue, double maxValue)
        {
            SetAxisExtents(excelChart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary), XlScaleType.xlScaleLinear, minValue, maxValue);
        }

        /// <summary>
        /// Embeds a 100% stacked bar chart over the sheet's used range, with one series per table
        /// row and the value axis capped at 1.0. On success the caller owns the returned COM chart.
        /// On failure the chart is released and the exception is rethrown.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Chart CreateStackedBar100Chart(ExcelApplication excelApplication, Worksheet sourceSheet, string yAxisLabel, string chartTitle)
        {
            Microsoft.Office.Interop.Excel.Chart chart = null;
            try
            {
                using (var shapes = new DisposableComObject<Shapes>(sourceSheet.Shapes))
                {
                    using (var stackedBar = new DisposableComObject<Shape>(shapes.Value.AddChart(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing)))
                    {
                        chart = stackedBar.Value.Chart;

                        using (var plotData = new DisposableComObject<Range>(sourceSheet.UsedRange))
                        {
                            // ChartWizard sets the type, title and axis label. SetSourceData then
                            // re-binds the data by rows, so each row header becomes a series name,
                            // which AddStackBarChart relies on to assign colours.
                            chart.ChartWizard(plotData.Value, XlChartType.xlBarStacked100, Type.Missing, XlRowCol.xlColumns, Type.Missing, Type.Missing, true,
                                chartTitle, Type.Missing, yAxisLabel, Type.Missing);
                            chart.SetSourceData(plotData.Value, XlRowCol.xlRows);

                            using (var valueAxes = new DisposableComObject<Axis> ((Axis) chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary)))
                            {
                                valueAxes.Value.HasMajorGridlines = true;
                                valueAxes.Value.HasTitle = true;
                                valueAxes.Value.AxisTitle.Text = yAxisLabel;
                                valueAxes.Value.MaximumScale = 1.0;
                            }

                            return chart;

                        }
                    }
                }
            }
            catch (Exception)
            {
                if (chart != null)
                {
                    Marshal.ReleaseComObject(chart);
                }

                throw;
            }

        }

        /// <summary>
        /// Embeds an empty XY scatter-with-lines chart on the named sheet, titles both axes and
        /// enables gridlines. On failure the chart is released and the exception rethrown, as in
        /// the stacked bar version.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Chart CreateExcelXyScatterChart(ExcelApplication excelApplication, string souceSheetName, string xAxisLabel,
            string yAxisLabe, string chartTitle, bool dataInRows)
        {
            Microsoft.Office.Interop.Excel.Chart chart = null;
            try
            {
                using (var shapes = new DisposableComObject<Shapes>(excelApplication.FindWorksheetByName(souceSheetName).Shapes))
                {
                    using (var xyScatter = new DisposableComObject<Shape>(shapes.Value.AddChart(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing)))
                    {
                        chart = xyScatter.Value.Chart;
                        var plotBy = dataInRows ? XlRowCol.xlRows : XlRowCol.xlColumns;
           
                        chart.ChartWizard(Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, true, chartTitle, xAxisLabel, yAxisLabe, Type.Missing);
                        chart.ChartType = XlChartType.xlXYScatterLines;
                        chart.PlotBy = plotBy;

                            using (var valueAxes = new DisposableComObject<Axis>((Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary)))
                            {
                                valueAxes.Value.HasMajorGridlines = true;
                                valueAxes.Value.HasTitle = true;
                                valueAxes.Value.AxisTitle.Text = yAxisLabe;
                            }

                            using (var categoryAxes = new DisposableComObject<Axis>((Axis)chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary)))
                            {
                                categoryAxes.Value.HasMinorGridlines = true;
                                categoryAxes.Value.HasTitle = true;
                                categoryAxes.Value.AxisTitle.Text = xAxisLabel;
                            }

                            // Removes any series Excel adds by default when the chart is created,
                            // so that the chart holds only the series the caller adds explicitly.
                            foreach (var w in chart.SeriesCollection())
                            {
                                using (var series = new DisposableComObject<Microsoft.Office.Interop.Excel.Series>(w))
                                {
                                    series.Value.Delete();
                                }
                            }


                            return chart;
                        
                    }
                }
            }
            catch (Exception)
            {
                if (chart != null)
                {
                    Marshal.ReleaseComObject(chart);
                }

                throw;
            }

        }

        /// <summary>
        /// Builds "Sample" or "Sample:Series" from the block's first row. It must match the naming
        /// in FindXySeriesFromSheet so that chart lines and histogram rows carry the same names.
        /// </summary>
        private static string BuildSeriesPlotDescription(ExcelWorkSheetWriter sourceSheetWriter, int currentRow, IExcelColumnSeriesDataSource columnDetails)
        {
            var sampleName = sourceSheetWriter.AsString(currentRow, columnDetails.SampleColumnIndex) ?? "";
            var seriesName = columnDetails.SeriesColumnIndex.HasValue ? ":" + sourceSheetWriter.AsString(currentRow, columnDetails.SeriesColumnIndex.Value) : string.Empty;
            return sampleName + seriesName;
        }

        /// <summary>
        /// Column ranges for one block: X and cumulative Y run from currentRow to finalRow - 1,
        /// because finalRow is exclusive. A block from row 2 with FinalRow 7 covers rows 2 to 6.
        /// </summary>
        private static void GetColumnSeriesRangeStrings(IExcelColumnSeriesDataSource columnDetails, int currentRow, int finalRow,
            out string yStart, out string yEnd, out string xStart, out string xEnd)
        {
            xStart = ExcelConventions.RowColumnToExcel(currentRow, columnDetails.XColumnIndex);
            xEnd = ExcelConventions.RowColumnToExcel(finalRow - 1, columnDetails.XColumnIndex);

            yStart = ExcelConventions.RowColumnToExcel(currentRow, columnDetails.CumulativeYColumnIndex);
            yEnd = ExcelConventions.RowColumnToExcel(finalRow - 1, columnDetails.CumulativeYColumnIndex);
        }

        /// <summary>
        /// Row ranges for one histogram row: X comes from the header row of bin values and Y from
        /// the data row, across the same columns. The transpose flag is passed through so the
        /// addresses follow the sheet's orientation.
        /// </summary>
        private static void GetRowSeriesRangeStrings(int xRow, int yRow, int firstColumn, int lastColumn,
            out string yStart, out string yEnd, out string xStart, out string xEnd, bool transposeData)
        {
            xStart = ExcelConventions.RowColumnToExcel(xRow, firstColumn, transposeData);
            xEnd = ExcelConventions.RowColumnToExcel(xRow, lastColumn, transposeData);

            yStart = ExcelConventions.RowColumnToExcel(yRow, firstColumn, transposeData);
            yEnd = ExcelConventions.RowColumnToExcel(yRow, lastColumn, transposeData);
        }

        /// <summary>
        /// Resolves the series name and the cell ranges for one block, then adds it as a scatter
        /// line.
        /// </summary>
        private void AddSeriesToExistingChart(ExcelApplication excelApplication, Microsoft.Office.Interop.Excel.Chart chart, IExcelColumnSeriesDataSource dataSeries, int currentRow, int finalRow, Worksheet sourceSheet)
        {

            var seriesName = BuildSeriesPlotDescription(excelApplication.GetWorksheetWriter(sourceSheet), currentRow, dataSeries);
            string yStart, yEnd, xStart, xEnd;
            GetColumnSeriesRangeStrings(dataSeries, currentRow, finalRow, out yStart, out yEnd, out xStart, out xEnd);
            AddSeriesToChartImpl(chart, sourceSheet, seriesName, yStart, yEnd, xStart, xEnd);
        }

        /// <summary>
        /// Creates a new series on the chart from two A1-style ranges on the source sheet. Each COM
        /// object is wrapped so that it is released when its block ends.
        /// </summary>
        private void AddSeriesToChartImpl(Microsoft.Office.Interop.Excel.Chart chart, Worksheet sourceSheet, string seriesName, string yStart, string yEnd, string xStart, string xEnd)
        {
            using (var yRange = new DisposableComObject<Range>(sourceSheet.Range[yStart, yEnd]))
            {
                using (var xRange = new DisposableComObject<Range>(sourceSheet.Range[xStart, xEnd]))
                {
                    using (var series = new DisposableComObject<SeriesCollection>((SeriesCollection)chart.SeriesCollection(Type.Missing)))
                    {
                        using (var cumulativeGsd = new DisposableComObject<Microsoft.Office.Interop.Excel.Series>(series.Value.NewSeries()))
                        {
                            cumulativeGsd.Value.Values = yRange.Value;
                            cumulativeGsd.Value.XValues = xRange.Value;
                            cumulativeGsd.Value.Name = seriesName;
                            cumulativeGsd.Value.ChartType = XlChartType.xlXYScatterLines;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Adds the histogram worksheet, fills it with one row per series, and charts it. When
        /// AddHistogramSheet rejects the data, the named sheet remains without data or a chart.
        /// </summary>
        private void WriteHistogram(ExcelApplication excelApplication, Dictionary<HistogramKey, HistogramNonLinear> featureHistograms,
            bool transposeExcelReports, string xAxisLabel, string yAxisLabel, string chartTitle, string workbookName,
            XlScaleType xAxisScaleType)
        {
            var worksheet = excelApplication.AddWorkSheet();
            worksheet.Name = workbookName;

            if (!AddHistogramSheet(excelApplication.GetWorksheetWriter(worksheet), featureHistograms, TransposeSizeDistributionWorksheets))
            {
                return;
            }

            var firstColumnOfData = HistogramDataWriter.FirstColumnOfData;
            this.AddHistogramChart(excelApplication, worksheet, workbookName+"chart", xAxisLabel, yAxisLabel, chartTitle, firstColumnOfData, xAxisScaleType, transposeExcelReports);
        }

        /// <summary>
        /// Draws one scatter line per histogram row from row 2 onward. X values come from the bin
        /// header in row 1 and Y values from the row's percentages starting at firstColumnOfData.
        /// The chart is skipped entirely when the sheet holds 255 or more rows.
        /// </summary>
        private void AddHistogramChart(ExcelApplication excelApplication, Worksheet histogramDataSheet, string destinationSheetName, string xAxisLabel, string yAxisLabel, string chartTitle, int firstColumnOfData, XlScaleType scaleType, bool transposeData)
        {
            var count = 0;
            var writer = excelApplication.GetWorksheetWriter(histogramDataSheet);
            if (writer.StoredRows >= MaxExcelSeriesPerChart)
            {
                return;
            }
            var sourceSheetName = histogramDataSheet.Name;
            using (var excelChart = new DisposableComObject<Microsoft.Office.Interop.Excel.Chart>(CreateExcelXyScatterChart(excelApplication, sourceSheetName, xAxisLabel, yAxisLabel, chartTitle, true)))
            {
                var lastRow = writer.StoredRows;
                var lastColumn = writer.StoredColumns;
                double minValue, maxValue;
                // The X-axis extents come from the writer's range for column 1 and are applied
                // after all the series have been added.
                writer.FindColumnRange(1, out minValue, out maxValue);

                // The counter breaks the loop at 255 series, which keeps the chart within Excel's
                // per-chart series limit.
                for (int row = 2; row <= lastRow; ++row)
                {
                    string yStart, yEnd, xStart, xEnd;
                    GetRowSeriesRangeStrings(1, row, firstColumnOfData, lastColumn, out yStart, out yEnd, out xStart, out xEnd, transposeData);
                    // via assumption that column 1 = series names via HistogramDataWriter.WriteHistogramColumnHeaders.
                    var seriesName = writer.AsString(row, HistogramDataWriter.ExcelSeriesColumn); 
                    AddSeriesToChartImpl(excelChart.Value, histogramDataSheet, seriesName, yStart, yEnd, xStart, xEnd);

                    count = count + 1;
                    if (count >= MaxExcelSeriesPerChart)
                    {
                        break;
                    }
                }

                SetXaxisExtents(excelChart.Value, minValue, maxValue, scaleType);
            }
        }

        /// <summary>
        /// Reads plot series from the cached rows of the report's source sheet, builds their
        /// histograms, and optionally charts their cumulative curves. The returned dictionary feeds
        /// WriteHistogram, and it is null when the series count is too large to chart.
        /// </summary>
        private Dictionary<HistogramKey, HistogramNonLinear> WriteCumulativeChartSummary(ExcelApplication excelApplication, DenormalisedReportSummary reportSummary, 
            string xAxisLabel, string yAxisLabel, string chartTitle, string chartSheetName, bool exportDataToExcel, bool transposeExcelReports)
        {
            var sourceSheetIndex = reportSummary.SourceWorksheetIndex;
            var sourceSheet = excelApplication.Sheets(sourceSheetIndex);
            var sourceWriter = excelApplication.GetWorksheetWriter(sourceSheet);

            var plotSeries = FindPlotSeriesFromWorksheet(excelApplication, sourceWriter, reportSummary, CreateHistogramForRange);
            var histograms = AddXyScatterChartCumulativeDistribution(excelApplication, sourceSheet, reportSummary,
                chartSheetName, plotSeries, xAxisLabel, yAxisLabel, chartTitle, exportDataToExcel);
            return histograms;
        }

        /// <summary>
        /// Maps the configured bin style to a histogram factory. The three sieve styles derive
        /// their own bin edges from the range, while the default and DynamicLogSpaced styles use
        /// `bins` log10-spaced bins between minimum and maximum.
        /// </summary>
        private HistogramNonLinear CreateHistogramForRange(double minimum, double maximum, int bins)
        {
            switch (SizeDistributionBinType)
            {
                case SizeDistributionBinStyle.CALC_METHOD_4SQRT2:
                    return HistogramFactory.CreateMlaSieveSpaced(minimum, maximum, SieveSizes.CalculationMethod.METHOD_4SQRT2);
                case SizeDistributionBinStyle.CALC_METHOD_SQRT2:
                    return HistogramFactory.CreateMlaSieveSpaced(minimum, maximum, SieveSizes.CalculationMethod.METHOD_SQRT2);
                case SizeDistributionBinStyle.CALC_METHOD_ALTSQRT2:
                    return HistogramFactory.CreateMlaSieveSpaced(minimum, maximum, SieveSizes.CalculationMethod.METHOD_ALTSQRT2);
                default:
                case SizeDistributionBinStyle.DynamicLogSpaced:
                    return HistogramFactory.CreateLog10Spaced(minimum, maximum, bins);
            }
        }

        /// <summary>
        /// Builds a pivot table on a new sheet from the used range of the data sheet. The first
        /// header becomes the page filter, the second the column field, the third the row field,
        /// and every remaining header a data field. For headers [A, B, C, D, E], A filters, B spans
        /// the columns, C the rows, and D and E are summarised.
        /// </summary>
        private void WritePivotTable(ExcelApplication excelApplication, ICollection<string> reportColumnHeaders, string pivotTableDataSource, string workbookName)
        {
            // Fewer than four headers would leave no data field, so the method throws instead of
            // building an incomplete pivot.
            if (reportColumnHeaders.Count < 4)
            {
                throw new NotImplementedException("We expected 4 or more columns for a pivot table");
            }
            var worksheet = excelApplication.AddWorkSheet();
            worksheet.Name = workbookName;

            var pivotTableName = workbookName;

            using (var sourceData = new DisposableComObject<Range>(excelApplication.FindWorksheetByName(pivotTableDataSource).UsedRange))
            {
                using (var pivotCaches = new DisposableComObject<PivotCaches>(excelApplication.ActiveWorkbook.PivotCaches()))
                {
                    using (var pivotCache = new DisposableComObject<PivotCache>(pivotCaches.Value.Create(XlPivotTableSourceType.xlDatabase, sourceData.Value)))
                    {
                        using (var pivotTables = new DisposableComObject<PivotTables>((PivotTables) worksheet.PivotTables()))
                        {
                            using (var pivotTable = new DisposableComObject<PivotTable>(pivotTables.Value.Add(pivotCache.Value, worksheet.Range["A1", "A1"],
                                pivotTableName)))
                            {

                                dynamic pageField = pivotTable.Value.PivotFields(reportColumnHeaders.ElementAt(0));
                                pageField.Orientation = XlPivotFieldOrientation.xlPageField;
                                dynamic columnField = pivotTable.Value.PivotFields(reportColumnHeaders.ElementAt(1));
                                columnField.Orientation = XlPivotFieldOrientation.xlColumnField;
                                dynamic rowField = pivotTable.Value.PivotFields(reportColumnHeaders.ElementAt(2));
                                rowField.Orientation = XlPivotFieldOrientation.xlRowField;

                                foreach (var field in reportColumnHeaders.Skip(3))
                                {
                                    dynamic dataField = pivotTable.Value.PivotFields(field);
                                    dataField.Orientation = XlPivotFieldOrientation.xlDataField;
                                }
                            }
                        }
                    }
                }
            }
            // The whole used range, including the pivot's labels, is given a two-decimal
            // percentage format.
            using (var range = new DisposableComObject<Range>(worksheet.UsedRange))
            {
                range.Value.NumberFormat = "0.00%";
            }
        }


        /// <summary>
        /// Writes every row from the selected source of each calculation set into one new sheet,
        /// with a single bold header row taken from the first source that has rows. It returns a
        /// summary of the column layout and the X value range, or null when no rows were found. The
        /// sheet is created lazily, so a report with no rows adds no sheet.
        /// </summary>
        private DenormalisedReportSummary WriteDenormalisedReportToNewSheet(ExcelApplication excelApplication, Func<CalculationSet, IDataGridDenormalisedSource> dataSelector,
            string workbookName, string excelExportFilename, bool exportDataToExcel, bool skipReportIfParticleDataCorrupt,
            Func<double, bool> skipInvalidValue)
        {
            DenormalisedReportSummary reportSummary = null;
            var sheetWriter = new Lazy<ExcelWorkSheetWriter>(() =>
            {
                var worksheet = excelApplication.AddWorkSheet();
                worksheet.Name = workbookName;
                return excelApplication.GetWorksheetWriter(worksheet);
            });

            var hasData = false;
            foreach (var project in _projectsToExport)
            {
                // Only the particle-based reports pass true here. Deportment passes false and
                // therefore includes every project.
                if (skipReportIfParticleDataCorrupt && !project.Project.ParticleDataExportable)
                {
                    continue;
                }

                // Tells the row source whether the project's data is split over several
                // calculation sets.
                var separatesGrains = project.ReportData.Count() > 1;
                foreach (var calculationSet in project.ReportData)
                {
                    var s = dataSelector(calculationSet);
                    if (s == null)
                    {
                        continue;
                    }

                    var projectName = project.Project.DisplayName;
                    var tilesetName = project.Project.TilesetName;
                    var hists = s.GetAllRows(projectName, tilesetName, excelExportFilename, separatesGrains);

                    // Headers and the summary come from the first source that actually yields
                    // rows. Later sources are assumed to share its column layout, because the
                    // column types are still looked up per source.
                    if (!hasData && hists.Any())
                    {
                        var columnHeaders = s.ColumnHeaders.Select(ch => ch.Name).ToList();

                        hasData = true;

                        foreach (var header in columnHeaders)
                        {
                            sheetWriter.Value.WriteFieldBold(header);
                        }
                        sheetWriter.Value.WriteLine();

                        // Column indices are 1-based, with the sample name in column 1. A source
                        // that is not an XY source has no series, tileset or mineral columns, and
                        // the int.MinValue placeholders leave the X-column check below never
                        // matching.
                        if (reportSummary == null)
                        {
                            var denormalisedData = s as IDataGridDenormalisedXYSource;
                            reportSummary = new DenormalisedReportSummary()
                            {
                                SourceWorksheetIndex = excelApplication.WorkSheetCount - 1,
                            };
                            reportSummary.ColumnHeaders = s.ColumnHeaders.Select(ch => ch.Name).ToList();
                            reportSummary.SampleColumnIndex = 1;
                            reportSummary.SeriesColumnIndex = denormalisedData?.SeriesNameColumn;
                            reportSummary.TilesetColumnIndex = denormalisedData?.TilesetColumn;
                            reportSummary.MineralColumnIndex = denormalisedData?.MineralColumn;
                            reportSummary.XColumnIndex = denormalisedData?.XColumn ?? int.MinValue;
                            reportSummary.NonCumulativeYColumn = denormalisedData?.NonCumulativeYColumn ?? int.MinValue;
                            reportSummary.CumulativeYColumnIndex = denormalisedData?.CumulativeYColumn ?? int.MinValue;
                        }
                    }
                    foreach (var d in hists)
                    {
                        for (var i = 0; i < d.Columns.Count; i++)
                        {
                            var t = d.Columns[i];
                            var format = s.ColumnHeaders[i].Type;
                            // Percentages are stored as plain doubles when the sheet will not be
                            // flushed, so that later reads of the cached rows see ordinary
                            // numbers.
                            if (!exportDataToExcel && format == ColumnType.Percentage)
                            {
                                format = ColumnType.Double;
                            }

                            if (sheetWriter.IsValueCreated)
                            {
                                // avoid triggering worksheet creation unless we have at least 1 row.
                                WriteField(t, format, sheetWriter.Value);
                            }

                            // i is 0-based and XColumnIndex is 1-based, hence the - 1.
                            // skipInvalidValue lets the size distributions leave zeros out of the
                            // range, so X values 0, 3.2 and 150 give a range of 3.2 to 150.
                            if (i == (reportSummary.XColumnIndex - 1))
                            {
                                // via assumption that all X columns are doubles. 
                                // We need to track the maximum because excel won't do this for us and we want a power of 10 for the range of the x axis.
                                var xval = (double)t;
                                if (!skipInvalidValue(xval))
                                {
                                    reportSummary.UpdateRange(xval);
                                }

                            }
                        }

                        sheetWriter.Value.WriteLine();
                    }
                }
            }

            // The sheet is flushed, filtered and auto-fitted only when rows exist and full export
            // was requested. Otherwise the rows stay only in the writer's cache for the charting
            // code.
            if (exportDataToExcel && hasData)
            {
                sheetWriter.Value.FlushToExcel();
                sheetWriter.Value.AddWorksheetSortFilter();
                sheetWriter.Value.AutoFitSheetColumns();
            }

            return reportSummary;
        }

        private static void WriteField(object value, ColumnType format, ExcelWorkSheetWriter writer)
        {
            switch (format)
            {
                case ColumnType.Scientific:
                    var dsc = Convert.ToDouble(value);
                    writer.WriteScientific(dsc);
                    break;
                case ColumnType.Double:
                    var d = Convert.ToDouble(value);
                    writer.WriteField(d);
                    break;
                case ColumnType.Integer:
                    var i = (int)value;
                    writer.WriteField(i);
                    break;
                case ColumnType.Long:
                    var l = (long)value;
                    writer.WriteField(l);
                    break;
                case ColumnType.Percentage:
                    var p = (double)value;
                    writer.WritePercentage(p);
                    break;
                default:
                case ColumnType.String:
                    var s = (string)value;
                    writer.WriteField(s);
                    break;
            }
        }


        /// <summary>
        /// The sheet is added and named before the table is built, so a report with no rows still
        /// leaves an empty, named sheet behind.
        /// </summary>
        private void WriteReportToNewSheet(ExcelApplication excelApplication, Func<CalculationSet, IDataGridColumnSource> dataSelector,
            string workbookName, bool generateStackedBarChart)
        {
            var worksheet = excelApplication.AddWorkSheet();
            worksheet.Name = workbookName;
            var reportData = BuildReportTableForAllProjectsBeingExported(dataSelector);

            if (!reportData.SortedRowHeaders.Any())
            {
                
                return;
            }

            WriteReportTableToSheet(excelApplication, worksheet, reportData);
            if (generateStackedBarChart)
            {
                AddStackBarChart(excelApplication, worksheet, reportData, workbookName);
            }
        }

        /// <summary>
        /// The column headers are shifted one column to the right, because column 1 of every data
        /// row holds the row header written by WriteReportTableToExcel.
        /// </summary>
        private static void WriteReportTableToSheet(ExcelApplication excelApplication, Worksheet workSheet, IReportTable data)
        {
            var sheet = excelApplication.GetWorksheetWriter(workSheet);
            WriteHeadersForProperty(data.ColumnHeaders.ToList(), sheet, true);

            WriteReportTableToExcel(sheet, data);

            sheet.FlushToExcel();
            sheet.AutoFitSheetColumns();
        }

        /// <summary>
        /// Colours each series of the stacked bar chart with the colour attached to its row header.
        /// Series whose name has no colour keep Excel's default. ColorTranslator.ToOle gives the
        /// OLE colour value that Interior.Color expects.
        /// </summary>
        private void AddStackBarChart(ExcelApplication excelApplication, Worksheet workSheet, IReportTable data, string chartTitle)
        {
            var rowColours = GetRowColoursFromReportData(data);
            var excelSheetWriter = excelApplication.GetWorksheetWriter(workSheet);

            using (var stackedBarChart = new DisposableComObject<Microsoft.Office.Interop.Excel.Chart>(CreateStackedBar100Chart(excelApplication, workSheet, "Percent", chartTitle)))
            {
                using (var series = new DisposableComObject<SeriesCollection>((SeriesCollection)stackedBarChart.Value.SeriesCollection(Type.Missing)))
                {
                    for (int i = 1; i <= series.Value.Count; ++ i)
                    {
                        using (var entry = new DisposableComObject<Microsoft.Office.Interop.Excel.Series>(series.Value.Item(i)))
                        {
                            var name = entry.Value.Name;
                            Color c;
                            if (rowColours.TryGetValue(name, out c))
                            {
                                entry.Value.Interior.Color = ColorTranslator.ToOle(c);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Only rows that carry a colour are included. ToDictionary throws if the same row header
        /// appears twice.
        /// </summary>
        private static Dictionary<string, Color> GetRowColoursFromReportData(IReportTable data)
        {
            return data.SortedRowHeaders
                .Select(rowHeader => new {Header = rowHeader, Colour = data.GetRowColor(rowHeader)})
                .Where(rc => rc.Colour.HasValue)
                .ToDictionary(rc => rc.Header, rc => rc.Colour.Value);
        }

        /// <summary>
        /// One sheet row per row header: the header first, then that row's value for each column.
        /// </summary>
        private static void WriteReportTableToExcel(ExcelWorkSheetWriter writer, IReportTable data)
        {
            foreach (var rowHeader in data.SortedRowHeaders)
            {
                writer.WriteField(rowHeader);
                foreach (var rowData in data.DataForRow(rowHeader))
                {
                    writer.WriteField(rowData);
                }
                writer.WriteLine();
            }
        }

        private void WriteDenormalisedData(ExcelWorkSheetWriter writer, DenormalisedReportTable data)
        {
            foreach (var row in data.Rows)
            {
                foreach (var column in row)
                {
                    writer.WriteField(column);
                }
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Merges every calculation set of every project into one table, with one column per
        /// calculation set labelled by project, tileset and data header. Values are formatted by
        /// GetNumber as they are stored. Row colours are recorded whenever a source supplies them.
        /// </summary>
        private IReportTable BuildReportTableForAllProjectsBeingExported(Func<CalculationSet, IDataGridColumnSource> dataSelector)
        {
            var report = new SummaryReportTable();
            var sortedRows = new AggregateReportSorter();
            foreach (var project in _projectsToExport)
            {
                var hasProcessedSortOrder = false;
                foreach (var calculationSet in project.ReportData)
                {
                    var data = dataSelector(calculationSet);
                    var columnHeader = new SummaryReportTable.ColumnHeader(project.Project.DisplayName,
                        project.Project.TilesetName, data.GetDataHeader());
                    // Only the first calculation set of each project contributes its row order to
                    // the sorter. The sorter merges these per-project orders into the final
                    // SortedRowHeaders.
                    if (!hasProcessedSortOrder)
                    {
                        var sortedRowHeaders = data.GetRowTitles();
                        sortedRows.AddSortedList(sortedRowHeaders);
                        hasProcessedSortOrder = true; // by only doing the sort once we drop the correct sort within a combined series.
                    }

                    // Each calculation set overwrites the table name, so the last one processed
                    // sets it.
                    report.Name = data.GetTitlesHeader();
                    // Row titles, values and colours are zipped by position, so the three
                    // sequences must line up entry for entry.
                    foreach (var t in data.GetRowTitles().ZipThree(data.GetData(), data.RowColours,
                        (rowTitle, value, rowColour) => new {rowTitle, rowColour, value}))
                    {
                        report.SetData(t.rowTitle, columnHeader, GetNumber(t.value, data.FormatString, data.IsDataPercentage));

                        if (t.rowColour.HasValue)
                        {
                            report.SetRowColour(t.rowTitle, t.rowColour.Value);
                        }
                    }
                }
            }

            report.SortedRowHeaders = sortedRows.GetSortedResult();
            return report;
        }

        /// <summary>
        /// Values above 0.0001 are scaled by 100 for percentage data and formatted with the
        /// column's format string. The number format has an empty percent symbol with the
        /// number-then-symbol pattern, so percent-style formats print without a sign. For example,
        /// 0.25 as a percentage with "F2" gives "25.00". Values above zero up to 0.0001 are written
        /// in exponential notation with 17 decimal digits so they do not round to zero. Zero,
        /// negative values and NaN all give "0".
        /// </summary>
        private static string GetNumber(double d, string columnFormatString, bool isDataPercentage)
        {
            var scale = isDataPercentage ? 100.0 : 1.0;
            string s;
            if (d > 0.0001)
            {
                var pd = d * scale;
                s = pd.ToString(columnFormatString, new NumberFormatInfo(){ PercentSymbol = string.Empty, PercentPositivePattern = 1});
            }
            else if (d > 0)
            {
                var pd = d * scale;
                s = pd.ToString("e17");
            }
            else
            {
                s = "0";
            }
            return s;
        }
                    
        /// <summary>
        /// Writes the built header rows in bold, one sheet row per header level. When there are no
        /// headers it returns null and writes nothing.
        /// </summary>
        private static List<List<string>> WriteHeadersForProperty(IReadOnlyCollection<IColumnHeader> columnHeaders, ExcelWorkSheetWriter writer, bool padColumnHeadersBy1Column)
        {
            if (!columnHeaders.Any())
            {
                return null;
            }
            var headers = ConstructColumnHeaders(columnHeaders, padColumnHeadersBy1Column);
            foreach (var header in headers)
            {
                foreach (var entry in header)
                {
                    writer.WriteFieldBold(entry);
                }
                writer.WriteLine();
            }
            return headers;
        }

        /// <summary>
        /// Turns per-column header stacks into sheet rows, so that row i holds level i of every
        /// column, optionally after a blank first cell. It then drops redundant levels. Every
        /// column must have at least as many levels as the first one, because the first column's
        /// count sets how many rows are read.
        /// </summary>
        private static List<List<string>> ConstructColumnHeaders(IReadOnlyCollection<IColumnHeader> columnHeaders, bool padColumnHeadersBy1Column)
        {
            var rows = new List<List<string>>();
            for (int i = 0, column = columnHeaders.First().ColumnHeaders.Count; i < column; ++i)
            {
                rows.Add(new List<string>());
                if (padColumnHeadersBy1Column)
                {
                    rows.Last().Add(string.Empty);
                }
                foreach (var columnHeader in columnHeaders)
                {
                    rows.Last().Add(columnHeader.ColumnHeaders[i]);
                }
            }

            // Scans from the deepest level up and removes a row whose non-blank cells are all the
            // same, when there are at least two of them. Headers [ProjA, T1, Modal] and [ProjB,
            // T1, Modal] lose the Modal and T1 rows and keep the project row. A single column
            // never has two non-blank cells, so all of its levels stay.
            for (int i = rows.Count - 1; i >= 0; --i)
            {
                // Stops before removing the last remaining row, so at least one header row is
                // always written.
                if (i == 0 && rows.Count == 1)
                {
                    break;
                }
                // We'd like to eliminate bland column repetition due to overlapping lcu properties. 
                // Unless we're really dealing with an actual grouping of elements where we wouldn't struggle to recognise column structure.
                var nonBlank = (from c in rows[i] where !string.IsNullOrEmpty(c) select c).ToList();
                var distinct = nonBlank.Distinct().ToList();
                if (nonBlank.Count > 1 && distinct.Count == 1)
                {
                    rows.RemoveAt(i);
                }
            }
            return rows;

        }
    }
}
