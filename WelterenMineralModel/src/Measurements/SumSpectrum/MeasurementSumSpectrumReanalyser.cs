/*
 * Recomputes the mineral summary chemical assay data of a measurement from the sum spectra already
 * stored in its result database. ForceQuant opens a write context, finds the compositional ranges
 * that have sum spectrum metadata, loads the sum spectra with enough counts keyed by range, and
 * hands them to the quant service, whose writes are then saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using WelterenMineralModel.Measurements.ElementQuant;

namespace WelterenMineralModel.Measurements.SumSpectrum
{
    public class MeasurementSumSpectrumReanalyser
    {
        private readonly MeasurementQuantService _quantService;
        private long _minimumSpectrumCountForQuantification;
        private readonly IMineralDatabase _mineralDatabase;

        public MeasurementSumSpectrumReanalyser(IWelterenMineralAnalyser welterenMineralAnalyser, ISumSpectrumElementQuantificationService sumSpectrumQuantService, long minimumSpectrumCountForQuantification, 
            IMineralDatabase mineralDatabase)
        {
            _quantService = new MeasurementQuantService(welterenMineralAnalyser, sumSpectrumQuantService);
            // The spectra handed to the service come from this same database, and the service is
            // set not to store sum spectra in it.
            _quantService.StoreSumSpectraInDatabase = false;
            _minimumSpectrumCountForQuantification = minimumSpectrumCountForQuantification;
            _mineralDatabase = mineralDatabase;
        }

        public Task ForceQuant(IXRayDbContextFactory dbConnectionFactory)
        {
            // Runs on the thread pool; the task completes after SaveChanges and faults if any step
            // throws.
            return Task.Run(() =>
            {
                using (var destinationResultContext = dbConnectionFactory.Connect(DbConnectMode.Write))
                {
                    // The first tile set is taken as the measurement's; with none, Guid.Empty is
                    // used.
                    var tilesetId = destinationResultContext.TileSets.FirstOrDefault()?.Id ?? Guid.Empty;
                    var allPhases = LoadAllPhases(destinationResultContext);
                    var sumSpectraByCompositionalRangeId = LoadSumSpectra(destinationResultContext, allPhases);

                    _quantService.WriteMineralSummaryChemicalAssayData(destinationResultContext, tilesetId, allPhases, sumSpectraByCompositionalRangeId, _minimumSpectrumCountForQuantification, _mineralDatabase);
                    destinationResultContext.SaveChanges();

                }
            });
        }

        private static List<SolidSolutionCompositionalRangeId> LoadAllPhases(IXRayDbContext destinationResultContext)
        {
            HashSet<Guid> allCompositionalRangeIds = destinationResultContext.SumSpectrumMetadata.Select(o => o.CompositionalRangeId).ToHashSet();

            // All compositional ranges are loaded into memory and then filtered against the set,
            // and each kept range is paired with its encompassing solid solution.
            var allPhases =
                destinationResultContext
                .CompositionalRanges.ToList()
                .Where(cr => allCompositionalRangeIds.Contains(cr.Id))
                .ToList()
                .Select(cr => new SolidSolutionCompositionalRangeId(cr.EncompassingSolidSolution, cr))
                .ToList();
            return allPhases;
        }

        private Dictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> LoadSumSpectra(IXRayDbContext destinationResultContext, List<SolidSolutionCompositionalRangeId> allPhases)
        {
            var unclassifiedId = SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange.Id;
            // Sum spectra below the minimum total counts are dropped, except the unclassified
            // range's, kept at any count; with a minimum of 1000, a range with 999 counts is
            // dropped.
            var allSumSpectrum = destinationResultContext.SumSpectrumMetadata.Where(ssm => ssm.TotalCounts >= _minimumSpectrumCountForQuantification || ssm.CompositionalRangeId == unclassifiedId).ToList();

            var sumSpectraByCompositionalRangeId = new Dictionary<SolidSolutionCompositionalRangeId, EmsSpectrum>();
            foreach (var sumSpectrum in allSumSpectrum)
            {
                var spectrum = sumSpectrum.AsEmsSpectrum;
                var id = FindIdFromList(sumSpectrum.CompositionalRangeId, allPhases);
                // Indexer assignment lets a later metadata row for the same phase replace an
                // earlier one.
                sumSpectraByCompositionalRangeId[id] = spectrum;
            }

            return sumSpectraByCompositionalRangeId;

        }

        /// <summary>
        /// Linear search by range id; returns null when no phase in the list has that id.
        /// </summary>
        private SolidSolutionCompositionalRangeId FindIdFromList(Guid guid, List<SolidSolutionCompositionalRangeId> allPhases)
        {
            foreach (var phase in allPhases)
            {
                if (phase.CompositionalRange.Id == guid) return phase;
            }
            return null;
        }


    }
}
