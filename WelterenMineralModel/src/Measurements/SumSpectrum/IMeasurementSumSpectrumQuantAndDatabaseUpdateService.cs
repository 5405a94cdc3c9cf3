/*
 * Contract for quantifying mineral sum spectra and writing a tileset's chemical assay summaries to
 * a results database.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Measurements.SumSpectrum
{
    public interface IMeasurementSumSpectrumQuantAndDatabaseUpdateService
    {
        /// <summary>
        /// Takes every phase, including mixed phases, but sum spectra only for pure minerals, keyed
        /// by the same range id; the minimum spectrum count sets the threshold for quantification.
        /// </summary>
        void WriteMineralSummaryChemicalAssayData(IXRayDbContext destinationResultContext, Guid tilesetId,
            IList<SolidSolutionCompositionalRangeId> allPhasesIncludingMixedPhases,
            IReadOnlyDictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> sumSpectraForPureMinerals,
            long minimumSpectrumCountForQuantification, IMineralDatabase mineralDatabase);
    }
}
