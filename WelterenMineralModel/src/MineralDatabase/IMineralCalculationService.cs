/*
 * Declares mineral spectrum calculations over reference element spectra keyed by int: an MnFwhm
 * value, live times for a set of reference spectra (the call returns nothing), and a synthetic
 * spectrum for one mineral.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.MineralDatabase
{
    public interface IMineralCalculationService
    {
        double ComputeMnFwhmForElements(SystemConfiguration config, IDictionary<int, ISpectrumForClassification<long>> referenceElements);

        void ComputeLiveTimesForMinerals(SystemConfiguration config, IDictionary<int, ISpectrumForClassification<long>> referenceElements, IEnumerable<MineralReferenceSpectrum> spectra);

        /// <summary>
        /// referenceForSynthesis is annotated CanBeNull, so a caller may pass no nearby reference
        /// mineral.
        /// </summary>
        MineralReferenceSpectrum CreateSyntheticSpectrumForMineral(
            ISemConfiguration config,
            IDictionary<int, ISpectrumForClassification<long>> referenceElements,
            Mineral mineral,
            [CanBeNull] ReferenceMineralAndSpectrum referenceForSynthesis);
    }
}
