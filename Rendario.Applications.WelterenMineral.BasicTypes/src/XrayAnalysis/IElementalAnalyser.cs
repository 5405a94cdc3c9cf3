/*
 * Extends IXrayAnalyser with elemental quantification. It takes a SEM configuration and reference
 * spectra keyed by int, quantification settings, minimum thresholds and enabled elements, and
 * analyses spectra of long or double counts into compositions. It is disposable and can copy
 * itself.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public interface IElementalAnalyser: IXrayAnalyser, IDisposable
    {
        /// <summary>
        /// The copy is itself IDisposable, so whoever receives it must dispose it separately from
        /// the original.
        /// </summary>
        IElementalAnalyser CreateCopy();

        void SetReferencesForConfiguration(ISemConfiguration configuration, IDictionary<int, ISpectrumForClassification<long>> spectra);

        /// <summary>
        /// The settings of the quantification (minimum concentration, ZAF corrections).
        /// </summary>
        ElementalQuantificationParameters ElementalQuantificationParameters { get; set; }

        /// <summary>
        /// The detector's peak alignment and resolution; null when none was worked out.
        /// </summary>
        EdsCalibration.IEdsDetectorCalibration EdsXraySkywalkerCalibration { get; set; }

        double MinimumElementConcentrationThreshold { get; set; }
        double MinimumTemplateEnergyKv { get; set; }

        /// <summary>
        /// Keyed by int, like the reference spectra dictionary given to
        /// SetReferencesForConfiguration.
        /// </summary>
        IDictionary<int, bool> EnabledElements { get; set; }

        IReadOnlyCollection<uint> AtomicNumbers();

        /// <summary>
        /// The two overloads differ only in the spectrum count type, long or double, and both
        /// return a read-only collection of compositions.
        /// </summary>
        IReadOnlyCollection<Composition> AnalyseSpectrum(ISpectrumForClassification<long> spectrum);

        IReadOnlyCollection<Composition> AnalyseSpectrum(ISpectrumForClassification<double> spectrum);

        /// <summary>
        /// Returns a single Composition rather than a collection, and reports through the out flag
        /// whether only a blind analysis was performed.
        /// </summary>
        Composition AnalyseSpectrumAgainstMineralStandard(ISpectrumForClassification<long> highCountMineralSpectrum, ISpectrumForClassification<long> referenceMineralHighCountSpectrum, Composition referneceMineralComposition, double minimumSiliconWeightPercentThreshold, string mineralNameDebugJunkUnused, out bool performedBlindAnalysisOnly);
    }
}
