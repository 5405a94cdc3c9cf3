/*
 * Gathers the report data sources for one calculation. The modal area and weight, assay, elemental
 * deportment and properties tables are built at once from a bulk mineral result and the mineral
 * database. The longer constructor chains to the shorter one under the whole-measurement region
 * name and code, then keeps deferred loaders, so particle, grain, liberation and locking data are
 * only read when their properties are accessed. Sets built only with the shorter constructor
 * return null or empty data for those deferred reports. ChangeLevel, ChangeElement and
 * IndicateSynthetics forward to the column sources already built.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.Reporting.ExcelExport;
using WelterenMineralModel.SampleProperties;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace WelterenMineralModel.Reporting
{


    public class CalculationSet
    {
        /// <summary>
        /// We store a hold to the BulkMineralResult. This allows us call more report functions in the future.
        /// This Data Type is simply too many columns to make a table out of. So we use Estimates, XRays Textures
        /// and Regular Bulk Mineral Functions
        /// </summary>
        private Rendario.Applications.WelterenMineral.BasicTypes.Report.IBulkMineralResult _mineralArea;

        /// <summary>
        /// Null when the shorter constructor was used; ParticleStatistics and GrainStatistics then
        /// fall back to empty arrays.
        /// </summary>
        private readonly IDeferredDatabaseParticleLoader _particleLoader;
        private readonly IDeferredDatabaseLockingAndLiberationLoader _lockingAndLiberationDeferredLoader;
        private readonly IDeferredDatabaseGrainLoader _grainLoader;
        /// <summary>
        /// Each Lazy calls its loader method the first time Value is read and reuses that report
        /// afterwards, so the Area and Perimeter views below share one load. It is null when the
        /// shorter constructor was used.
        /// </summary>
        private readonly Lazy<ISecondaryLiberationReport> _liberationReport;
        private readonly Lazy<ISecondaryLockingReport> _lockingReport;
        /// <summary>
        /// A weak reference lets the grain source be reclaimed between exports; it is then rebuilt
        /// on the next read of GrainStatistics.
        /// </summary>
        private WeakReference<GrainMorphologyDenormalisedSource> _grainStatistics;
        private readonly ExportSizeDistributionMetric _sizeMetric;

        public MineralsDataGridColumnSource ModalArea { get; private set; }

        public MineralsDataGridColumnSource ModalWeight { get; private set; }
        public ElementsDataGridColumnSource Assay { get; private set; }
        public ElementalDeportmentDataGridColumnSource ElementalDeportment { get; private set; }
        public PropertiesDataGridColumnSource Properties { get; private set; }
        public IMeasurementSummary MeasurementSummaryStatistics { get; }

        public MeasurementSummaryDataSource MeasurementSummaryDataSource
        {
            get
            {
                // MeasurementSummaryStatistics is only set by the longer constructor, so this is
                // null for sets built with the shorter one; otherwise a new wrapper is made on
                // each read.
                if (MeasurementSummaryStatistics == null)
                {
                    return null;
                }

                return new MeasurementSummaryDataSource(MeasurementSummaryStatistics);
            }
        }

        public string Name { get; private set; }

        public ParticleMorphologyDenormalisedSource ParticleStatistics
        {
            get
            {
                // Particles are requested from the loader on every read, with no caching here;
                // without a loader the source wraps an empty array.
                var particleReportAreas = _particleLoader?.LoadParticles() ?? new ParticleMorphologyDenormalisedSource.ParticleReportArea[0];
                return new ParticleMorphologyDenormalisedSource(particleReportAreas, _sizeMetric);
            }
        }

        /// <summary>
        /// The GrainStatistics get method is intentionally non-idempotent to prevent the grain reports
        /// being dynamically created for every reporting call regardless of whether the export was requested.
        /// </summary>
        public GrainMorphologyDenormalisedSource GrainStatistics
        {
            get
            {
                GrainMorphologyDenormalisedSource grainStats = null;
                // TryGetTarget fails once the earlier source has been collected, and with no weak
                // reference yet the ?? makes this false, so a new source is built.
                var haveGrainStares = _grainStatistics?.TryGetTarget(out grainStats) ?? false;
                if (haveGrainStares && grainStats != null)
                {
                    return grainStats;
                }
                else
                {
                    // Grains are loaded again, or an empty array is used when there is no loader.
                    // Only a weak reference is kept, so later reads reuse this source only while
                    // something else still holds it.
                    grainStats = new GrainMorphologyDenormalisedSource(_grainLoader?.LoadGrains() ?? new GrainMorphologyDenormalisedSource.GrainMineralArea[0], _sizeMetric);
                    _grainStatistics = new WeakReference<GrainMorphologyDenormalisedSource>(grainStats);
                }
                return grainStats;
            }
        }

        public LiberationDenormalisedSource LiberationReportArea
        {
            get
            {
                // Null only when the shorter constructor was used; reading Value below triggers
                // the liberation load on first access.
                if (_liberationReport == null)
                {
                    return null;
                }

                return new LiberationDenormalisedSource(_liberationReport.Value, LiberationReportType.Area);
            }
        }

        public LiberationDenormalisedSource LiberationReportFreeSurface
        {
            get
            {
                if (_liberationReport == null)
                {
                    return null;
                }

                return new LiberationDenormalisedSource(_liberationReport.Value, LiberationReportType.Perimeter);
            }
        }

        public LockingSummaryDenormalisedSource LockingSummaryReportArea
        {
            get
            {
                if (_lockingReport == null)
                {
                    return null;
                }

                // The four locking properties share one lazily loaded locking report and differ
                // only in wrapper type and in Area versus Perimeter.
                return new LockingSummaryDenormalisedSource(_lockingReport.Value, LiberationReportType.Area);
            }
        }

        public LockingSummaryDenormalisedSource LockingSummaryReportFreeSurface
        {
            get
            {
                if (_lockingReport == null)
                {
                    return null;
                }

                return new LockingSummaryDenormalisedSource(_lockingReport.Value, LiberationReportType.Perimeter);
            }
        }

        public LockingDetailsDenormalisedSource LockingDetailsReportArea
        {
            get
            {
                if (_lockingReport == null)
                {
                    return null;
                }

                return new LockingDetailsDenormalisedSource(_lockingReport.Value, LiberationReportType.Area);
            }
        }

        public LockingDetailsDenormalisedSource LockingDetailsReportFreeSurface
        {
            get
            {
                if (_lockingReport == null)
                {
                    return null;
                }

                return new LockingDetailsDenormalisedSource(_lockingReport.Value, LiberationReportType.Perimeter);
            }
        }

        public FiducialDataSource FiducialData { get; private set; }

        public CalculationSet(Rendario.Applications.WelterenMineral.BasicTypes.Report.IBulkMineralResult area, Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.IMineralDatabase database, Dictionary<QSElement, Rendario.Applications.WelterenMineral.BasicTypes.Report.ElementalDeportment> fullDeportment, string name, int id, bool indicateSynthetics = true)
        {
            // Weights are derived from the area result with the mineral database, and the assay is
            // derived from those weights, so ModalWeight, Assay and ElementalDeportment all rest
            // on the same weight object.
            var weight = new BulkMineralWeight(area, database);
            var dynamicAssay = new DynamicElementAssay(weight);
            // Tables start at the solid-solution level; for the name "Sample" the column titles
            // become "Sample (Area%)" and "Sample (Wt%)".
            this.ModalArea = new MineralsDataGridColumnSource(area, database, MineralDatabaseHierarchy.ReportingLevel.SolidSolution, name + " (Area%)", indicateSynthetics);
            this.ModalWeight = new MineralsDataGridColumnSource(weight, database, MineralDatabaseHierarchy.ReportingLevel.SolidSolution, name + " (Wt%)", indicateSynthetics);
            this.Assay = new ElementsDataGridColumnSource(dynamicAssay, database.AllAvailableElements, name + " (Wt%)");
            this.ElementalDeportment = new ElementalDeportmentDataGridColumnSource(weight, fullDeportment, MineralDatabaseHierarchy.ReportingLevel.SolidSolution, name, indicateSynthetics);
            this.Properties = new PropertiesDataGridColumnSource(area, database, name);
            this.Name = name;
            this.Id = id;
            this._mineralArea = area;
        }

        /// <summary>
        /// Covers the whole measurement, with the name and code taken from RegionOfInterest. The
        /// chained constructor runs first, so the table sources exist before the loaders are
        /// stored.
        /// </summary>
        public CalculationSet(Rendario.Applications.WelterenMineral.BasicTypes.Report.IBulkMineralResult area, Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.IMineralDatabase database, Dictionary<QSElement, Rendario.Applications.WelterenMineral.BasicTypes.Report.ElementalDeportment> fullDeportment, IDeferredDatabaseParticleLoader particleLoader, IDeferredDatabaseGrainLoader grainLoader, IDeferredDatabaseLockingAndLiberationLoader lockingAndLiberationDeferredLoader, List<Rendario.Applications.WelterenMineral.BasicTypes.Models.Fiducial> fiducialData, IMeasurementSummary measurementSummary, bool indicateSynthetics, ExportSizeDistributionMetric sizeMetric) :
            this(area, database, fullDeportment, RegionOfInterest.MeasurementRoiName, RegionOfInterest.EntireMeasurementRoiCode, indicateSynthetics)
        {
            _particleLoader = particleLoader;
            _grainLoader = grainLoader;
            _lockingAndLiberationDeferredLoader = lockingAndLiberationDeferredLoader;
            // The lambdas read the loader field when Value is first read, not now, so nothing is
            // loaded during construction.
            _liberationReport = new Lazy<ISecondaryLiberationReport>(() => _lockingAndLiberationDeferredLoader.LoadLiberationReport());
            _lockingReport = new Lazy<ISecondaryLockingReport>(() => _lockingAndLiberationDeferredLoader.LoadLockingReport());
            FiducialData = new FiducialDataSource(fiducialData);
            MeasurementSummaryStatistics = measurementSummary;
            _sizeMetric = sizeMetric;
        }

        /// <summary>
        /// Set by the constructor from the region code, but callers can reassign it.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The different types of modal calculators use different ways of calculate a single mineral at each level. For instance CSS will calculate
        /// the Plagioclase as a single fast value, and XRays may be empty at the MineralStoichiometricGroup level. This function will recalculate
        /// our thread-statistics to a different level.
        /// </summary>
        /// <param name="level"></param>
        public void ChangeLevel(Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel level)
        {
            // Only the modal and deportment sources change level; Assay and Properties keep their
            // contents.
            ModalArea.ChangeLevel(level);
            ModalWeight.ChangeLevel(level);
            ElementalDeportment.ChangeLevel(level);
        }

        public void ReloadReporting(Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel level, IBseReporting bseReporting)
        {
            // Unlike ChangeLevel, this leaves ElementalDeportment at its current level.
            ModalArea.ChangeLevel(level);
            ModalWeight.ChangeLevel(level);
        }

        /// <summary>
        /// Change the deportment element displayed in the table.
        /// </summary>
        public bool ChangeElement(QSElement e)
        {
            return ElementalDeportment.ChooseElement(e);
        }

        public bool IndicateSynthetics
        {
            set
            {
                // Write-only. It replaces the flag given at construction on the weight, area and
                // deportment sources, but not on Assay or Properties.
                ModalWeight.IndicateSynthetics = value;
                ModalArea.IndicateSynthetics = value;
                ElementalDeportment.IndicateSynthetics = value;
            }
        }
    }
}
