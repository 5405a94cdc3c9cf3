/*
 * Holds one candidate mix of mineral variations fitted to a spectrum, with its match score and
 * error. Both public constructors feed a private one and differ only in whether the original
 * concentration total is supplied. That constructor copies the compositions, scales the raw error
 * by the spectrum count, joins the solid solution names in sorted order, and builds a second set
 * of concentrations clamped to 0–1 and rescaled to sum to one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public class MineralCombinationMatch : IMineralCombinationMatch
    {
        public double OriginalMineralConcentrationSum { get; }

        public int NumMinerals { get; }
        public string MineralNameAsString { get; }
        public double RawError { get; }
        public double SpectralMatch { get; }
        public IReadOnlyDictionary<MineralVariationId, double> MineralCompositions { get; }
        public IReadOnlyDictionary<MineralVariationId, double> MineralCompositionsNormalized { get; }

        private double NormalizeValue(double originalConcentration)
        {
            return MathEx.Clamp(originalConcentration, 0.0, 1.0);
        }

        public MineralCombinationMatch(Dictionary<MineralVariationId, double> mineralCompositions,
            double spectralMatch,
            double rawError,
            int numMineralsPerComposition,
            ICollection<string> solidSolutionNames,
            int originalSpectrumCount
            )
            : this(mineralCompositions, spectralMatch, rawError, null, numMineralsPerComposition,
                  solidSolutionNames, originalSpectrumCount)
        {
        }

        public MineralCombinationMatch(Dictionary<MineralVariationId, double> mineralCompositions,
            double spectralMatch,
            double rawError,
            double originalMineralTotal,
            int numMineralsPerComposition,
            ICollection<string> solidSolutionNames,
            long originalSpectrumCount
        )
            : this(mineralCompositions, spectralMatch, rawError, (double?)originalMineralTotal,
                  numMineralsPerComposition, solidSolutionNames, originalSpectrumCount)
        {
        }

        private MineralCombinationMatch(Dictionary<MineralVariationId, double> mineralCompositions,
            double spectralMatch,
            double rawError,
            double? originalMineralTotal,
            int numMineralsPerComposition,
            ICollection<string> solidSolutionNames,
            long originalSpectrumCount
            )
        {
            MineralCompositions = mineralCompositions.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            SpectralMatch = spectralMatch;
            // Raw error per count, times 100: an error of 50 over 2000 counts gives 2.5.
            RawError = rawError / originalSpectrumCount * 100;
            NumMinerals = numMineralsPerComposition;
            // Sorting makes the string independent of input order, so names B and A both give
            // "A,B".
            MineralNameAsString = solidSolutionNames != null ? String.Join(",", solidSolutionNames.OrderBy(s => s).ToArray()) : String.Empty;

            if (originalMineralTotal.HasValue)
            {
                OriginalMineralConcentrationSum = originalMineralTotal.Value;
            }
            else
            {
                // Without a supplied total, the unclamped values are summed, so negative or
                // above-one entries count as given.
                OriginalMineralConcentrationSum = MineralCompositions.Values.Sum();
            }

            if (MineralCompositions.Any() == false)
            {
                // An empty mix reuses the same empty dictionary, avoiding a division by a zero
                // sum.
                MineralCompositionsNormalized = MineralCompositions;
                return;
            }

            // Example: 1.2, 0.5 and -0.1 clamp to 1, 0.5 and 0, sum to 1.5, and rescale to about
            // 0.667, 0.333 and 0. If every value clamps to 0 the scale is infinite, the products
            // are NaN and the check below throws.
            var scaleToApply = 1/MineralCompositions.Sum(composition => NormalizeValue(composition.Value));
            MineralCompositionsNormalized = MineralCompositions.ToDictionary(composition => composition.Key, composition => NormalizeValue(composition.Value) * scaleToApply);

            var check = MineralCompositionsNormalized.Sum(kvp => kvp.Value);
            if (double.IsNaN(check) || Math.Abs(1 - check) > 1e-3)
            {
                throw new System.Exception("Mineral concentratrion normalized should be 1");
            }
        }
    }
}
