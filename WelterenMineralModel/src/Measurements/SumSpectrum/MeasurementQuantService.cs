/*
 * Quantifies per-phase sum spectra for one tileset. It writes the resulting assays, spectrum
 * metadata and densities back. WriteMineralSummaryChemicalAssayData is the entry point: it loads
 * the detector calibration into the injected quantification service and splits phases into those
 * measured with enough counts and the rest. It quantifies the first group from their spectra and
 * the second from a theoretical basis. It then pushes the computed densities into the mineral
 * database and replaces the table rows in the result context.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Welteren.SpectrumProcessing;
using WelterenMineralModel.Measurements.ElementQuant;

namespace WelterenMineralModel.Measurements.SumSpectrum
{
    public class MeasurementQuantService : IMeasurementSumSpectrumQuantAndDatabaseUpdateService
    {
        private readonly ISumSpectrumElementQuantificationService _sumSpectrumQuantService;
        public IWelterenMineralAnalyser WelterenMineralAnalyser { get; }
        /// <summary>
        /// When false, SumSpectrumMetadata rows are neither deleted nor added, but compositional
        /// range assays are still cleared and rewritten.
        /// </summary>
        public bool StoreSumSpectraInDatabase { get; set; } = true;

        public MeasurementQuantService(IWelterenMineralAnalyser welterenMineralAnalyser, ISumSpectrumElementQuantificationService sumSpectrumQuantService)
        {
            WelterenMineralAnalyser = welterenMineralAnalyser;
            _sumSpectrumQuantService = sumSpectrumQuantService;
        }

        public void WriteMineralSummaryChemicalAssayData(IXRayDbContext destinationResultContext,
                                                         Guid tilesetId,
                                                         IList<SolidSolutionCompositionalRangeId> allPhasesIncludingMixedPhases,
                                                         IReadOnlyDictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> sumSpectraForPureMinerals,
                                                         long minimumSpectrumCountForQuantification,
                                                         IMineralDatabase mineralDatabase)
        {
            // Checked before any work, so a context that cannot be written fails before the
            // calibration load or the density update.
            if (destinationResultContext.ConnectionMode != DbConnectMode.Open)
            {
                throw new ArgumentException("The context must be open for writing", nameof(destinationResultContext));
            }

            // The calibration has to be on the shared service before GetPureMineralSum or
            // GetMixedMineralsTheoreticalSum calls into it, and each call of this method reassigns
            // it.
            IEdsDetectorCalibration edsSkywalkerCalibration = EdsCalibrationPersistence.LoadCalibrationFromDatabase(destinationResultContext, tilesetId);
            _sumSpectrumQuantService.EdsSkywalkerCalibration = edsSkywalkerCalibration;

            // Unclassified is always kept, while other phases need strictly more counts than the
            // minimum. For example, with a minimum of 500, a 500-count spectrum is dropped here
            // and quantified theoretically below instead.
            var pureMinerals = sumSpectraForPureMinerals.Where(s => IsEligibleForElementalQuantification(s.Key, s.Value.TotalCounts, minimumSpectrumCountForQuantification))
                                                        .ToDictionary(s => s.Key, s => s.Value);

            // Holds phases with no spectrum and also phases whose spectra were filtered out for
            // low counts. Phases present only in sumSpectraForPureMinerals are handled solely as
            // pure minerals.
            IEnumerable<SolidSolutionCompositionalRangeId> mixedPhases = allPhasesIncludingMixedPhases.Where(phase => !pureMinerals.ContainsKey(phase));

            // Process the mixed phases first, before we start adding all the fake porosity stuff to the mineral list
            var pureMineralResults = GetPureMineralSum(pureMinerals, WelterenMineralAnalyser.SemConfiguration, WelterenMineralAnalyser.MnFWHM).ToList();
            var theoreticalMineralResults = GetMixedMineralsTheoreticalSum(mixedPhases, WelterenMineralAnalyser.SemConfiguration);

            // The porosity entry gets metadata but an empty assay list, so it contributes a
            // density and, when stored, a spectrum row, but no assay rows.
            if (mineralDatabase.Minerals.Any(m => m.Id.AsGuid == BusinessConstants.PorosityMineralId))
            {
                pureMineralResults.Add(new KeyValuePair<SumSpectrumMetadata, List<CompositionalRangeAssay>>(GenerateFakePorositySumSpectrum(_sumSpectrumQuantService.TilesetId, mineralDatabase),
                                                                                                            new List<CompositionalRangeAssay>()));
            }

            // ToDictionary throws ArgumentException if any two results, whether pure, theoretical
            // or porosity, share a compositional range id.
            var adjustedDensities = pureMineralResults.Concat(theoreticalMineralResults)
                                                      .ToDictionary(o => o.Key.CompositionalRangeId, o => o.Key.Density);

            // Mutates the passed mineral database in place before anything is written, so a
            // failure in WriteMineralMetadata leaves the densities already changed.
            UpdateMineralDatabaseDensityWithComputedSampleSpecificDensity(mineralDatabase, adjustedDensities);

            WriteMineralMetadata(destinationResultContext, pureMineralResults, theoreticalMineralResults);
        }

        /// <summary>
        /// Unclassified bypasses the threshold even with zero counts. All other phases are compared
        /// with a strict greater-than.
        /// </summary>
        private bool IsEligibleForElementalQuantification(SolidSolutionCompositionalRangeId compositionalRangeId, long totalCounts, long minimumSpectrumCountForQuantification)
        {
            if (compositionalRangeId == SolidSolutionCompositionalRangeId.Unclassified)
            {
                return true;
            }

            return totalCounts > minimumSpectrumCountForQuantification;
        }

        /// <summary>
        /// An id whose entry comes back null is skipped by the null-conditional call, so unknown
        /// ids leave the database unchanged rather than failing.
        /// </summary>
        private static void UpdateMineralDatabaseDensityWithComputedSampleSpecificDensity(IMineralDatabase mineralDatabase, IReadOnlyDictionary<Guid, double> computedMineralDensities)
        {
            foreach (var mineralDensity in computedMineralDensities)
            {
                Guid compositionalRangeId = mineralDensity.Key;
                double newDensity = mineralDensity.Value;

                var compositionalRange = mineralDatabase.TryGetCompositionalRangeEntry(compositionalRangeId);

                compositionalRange?.UpdateDensity(newDensity);
            }
        }

        /// <summary>
        /// Each phase is quantified from its measured spectrum inside a lambda that may run
        /// concurrently, so results collect in a ConcurrentDictionary keyed by the returned
        /// metadata. If two phases yield equal metadata keys, the later assay replaces the earlier
        /// one.
        /// </summary>
        private IDictionary<SumSpectrumMetadata, List<CompositionalRangeAssay>> GetPureMineralSum(Dictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> phases, ISemConfiguration semConfiguration, double mnFwhmKv)
        {
            ConcurrentDictionary<SumSpectrumMetadata, List<CompositionalRangeAssay>> mineralAssay = new ConcurrentDictionary<SumSpectrumMetadata, List<CompositionalRangeAssay>>();

            phases.RunForEachInParallelInReleaseModeButSequentiallyInDebugMode(kvp =>
            {
                var pureMineral = kvp.Key;
                var sumSpectrum = kvp.Value;

                var sumSpectrumAnalysis = _sumSpectrumQuantService.ComputeElementQuant(pureMineral.CompositionalRange.Id, sumSpectrum);
                SumSpectrumMetadata databaseSpectrumForStorage = sumSpectrumAnalysis.DatabaseSpectrumForStorage;
                List<CompositionalRangeAssay> sumSpectrumElementComposition = sumSpectrumAnalysis.DatabaseAssay;

                // This method isn't parallel safe so we're protecting the changes we need to make to the underlying data.
                mineralAssay.AddOrUpdate(databaseSpectrumForStorage,
                                         sumSpectrumElementComposition,
                                         (_, __) => sumSpectrumElementComposition);
            });

            return mineralAssay;
        }

        /// <summary>
        /// Runs sequentially and quantifies each phase without a measured spectrum. The id is
        /// turned back into its type-safe form before its compositional range id is passed on. A
        /// repeated metadata key overwrites the earlier entry.
        /// </summary>
        private Dictionary<SumSpectrumMetadata, List<CompositionalRangeAssay>> GetMixedMineralsTheoreticalSum(IEnumerable<SolidSolutionCompositionalRangeId> phases, ISemConfiguration semConfiguration)
        {
            var mineralAssayTheoretical = new Dictionary<SumSpectrumMetadata, List<CompositionalRangeAssay>>();
            foreach (var id in phases)
            {
                var pureMineral = id.CompositionalRange.GetTypeSafeId;
                var sumSpectrumAnalysis = _sumSpectrumQuantService.ComputeElementQuantFromTheoreticalBasis(pureMineral.CompositionalRange.Id);
                mineralAssayTheoretical[sumSpectrumAnalysis.DatabaseSpectrumForStorage] = sumSpectrumAnalysis.DatabaseAssay;
            }
            return mineralAssayTheoretical;
        }

        private void WriteMineralMetadata(IXRayDbContext xrayDbContext,
                                          IEnumerable<KeyValuePair<SumSpectrumMetadata, List<CompositionalRangeAssay>>> pureMineralResults,
                                          IEnumerable<KeyValuePair<SumSpectrumMetadata, List<CompositionalRangeAssay>>> theoreticalMineralResults)
        {
            // The deletion runs immediately through the raw connection, while the AddRange calls
            // below only stage rows in the context. This method issues no save.
            RemoveExistingSumSpectrumQuant(xrayDbContext);
            if (StoreSumSpectraInDatabase)
            {
                xrayDbContext.SumSpectrumMetadata.AddRange(pureMineralResults.Select(m => m.Key));
                xrayDbContext.SumSpectrumMetadata.AddRange(theoreticalMineralResults.Select(m => m.Key));
            }
            xrayDbContext.CompositionalRangeAssays.AddRange(pureMineralResults.SelectMany(m => m.Value));
            xrayDbContext.CompositionalRangeAssays.AddRange(theoreticalMineralResults.SelectMany(m => m.Value));
        }

        /// <summary>
        /// Static, so it can be built without an instance. The density comes from the database's
        /// porosity mineral and falls back to 0 when that mineral is absent.
        /// </summary>
        public static SumSpectrumMetadata GenerateFakePorositySumSpectrum(Guid tilesetId, IMineralDatabase mineralDatabase)
        {
            return new SumSpectrumMetadata(tilesetId,
                                           SolidSolutionCompositionalRangeId.Porosity.CompositionalRange,
                                           string.Empty,
                                           1,
                                           GetPorosityDensity(mineralDatabase));
        }

        /// <summary>
        /// Looks up MineralId.Porosity by id. The 0 fallback keeps the fake porosity spectrum
        /// constructible when the database lacks that mineral.
        /// </summary>
        private static double GetPorosityDensity(IMineralDatabase mineralDatabase)
        {
            MineralDatabaseEntry porosityMineral;
            if (mineralDatabase.MineralsById.TryGetValue(MineralId.Porosity, out porosityMineral))
            {
                return porosityMineral.Density;
            }

            return 0;
        }

        private void RemoveExistingSumSpectrumQuant(IXRayDbContext xrayDbContext)
        {
            // Raw commands need an open DbConnection, which is separate from the ConnectionMode
            // check made by the caller.
            if (xrayDbContext.DbConnection.State != ConnectionState.Open)
            {
                xrayDbContext.DbConnection.Open();
            }

            // Each DELETE has no filter, so it clears every row of its table, not only rows of the
            // current tileset. The metadata table is cleared only when spectra are stored,
            // matching the add step in WriteMineralMetadata.
            using (var command = xrayDbContext.DbConnection.CreateCommand())
            {
                if (StoreSumSpectraInDatabase)
                {
                    command.CommandText = "DELETE FROM SumSpectrumMetadata";
                    command.ExecuteNonQuery();
                }

                command.CommandText = "DELETE FROM CompositionalRangeAssay";
                command.ExecuteNonQuery();
            }
        }
    }
}
