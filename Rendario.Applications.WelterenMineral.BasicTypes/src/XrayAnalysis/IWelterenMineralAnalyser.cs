using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    /// <summary>
    /// Spectrum matching against element and mineral standards, with solid solutions and element
    /// exchange groups taken into account.
    /// </summary>
    public interface IWelterenMineralAnalyser: IXrayAnalyser, IDisposable
    {
        /// <summary>
        /// Must be called before any analysis, because it loads every reference spectrum and
        /// solid-solution definition that matching relies on.
        /// </summary>
        void SetReferencesForConfiguration(ISemConfiguration configuration, IEnumerable<KeyValuePair<Int32, ISpectrumForClassification<long>>> elementSpectra, IEnumerable<KeyValuePair<MineralVariationIdStandard,ISpectrumForClassification<long>>> mineralSpectra, IEnumerable<SolidSolutionSpecification> solidSolutions, IEnumerable<ElementExchangeGroupVariation> elementExchangeGroups);

        IMineralCombinationMatch AnalyseSpectrum(ISpectrumForClassification<long> spectrum);

        /// <summary>
        /// Solid solutions in the disallowed list are excluded from the match, and the flag decides
        /// whether unknown results are filtered out.
        /// </summary>
        IMineralCombinationMatch AnalyseSpectrumWithMineralConstraint(ISpectrumForClassification<long> spectrum, IEnumerable<SolidSolutionName> disallowedSolidSolutions, bool applyUnknownFilter);
        
        /// <summary>
        /// Returns at most maxResults candidates, and can leave out unknown solutions.
        /// </summary>
        IList<IMineralCombinationMatch> GetPossibleMatches(ISpectrumForClassification<long> spectrum, int maxResults, bool discardUnknownSolutions, IEnumerable<SolidSolutionName> disallowedSolidSolutions = null);

        /// <summary>
        /// Generates a synthetic spectrum according to the composition of reference spectra provided by 'minerals'.
        /// The result is properly scaled by the sum of all VariationIds.
        /// Judgement as to what a threshold for sum of all of the compositions should be is up to caller.
        /// </summary>
        /// <param name="composition">Intended as normalized fractions</param>
        /// <param name="spectrumScale">How to scale each reference spectrum as a whole.</param>
        /// <returns>Always returns non-null value. The resuling spectrum will not sum to spectrumScale - rather this allows callers to come up with their own idea of "total mineral content".</returns>
        ISpectrumForClassification<long> GenerateSyntheticSpectrum(IReadOnlyDictionary<MineralVariationId, double> composition, double spectrumScale);

        /// <summary>
        /// Puts the settings and enabled solid solutions back to their defaults.
        /// </summary>
        void ResetToDefault();

        void SetAllSolidSolutionsEnabled(bool enabled);

        IEnumerable<SolidSolutionName> EnabledSolidSolutions { get; set; }

        /// <summary>
        /// The returned bool reports whether the named solid solution was found and changed.
        /// </summary>
        bool SetSolidSolutionEnabled(SolidSolutionName solidSolutionName, bool enabled);

        bool GetSolidSolutionEnabled(SolidSolutionName solidSolutionName);

        /// <summary>
        /// Taken from the configuration that was last loaded.
        /// </summary>
        double BeamVoltageKV { get; }

        double MnFWHM { get; }

        IEnumerable<SolidSolutionName> SolidSolutionNames { get; }

        WelterenMineralSettings Settings { get; set; }

        /// <summary>
        /// The detector's peak alignment and resolution; null when none was worked out.
        /// </summary>
        EdsCalibration.IEdsDetectorCalibration EdsXraySkywalkerCalibration { get; set; }

        [Obsolete]
        void DumpAllReferenceSpectraToFolder(string folder);
    }
}
