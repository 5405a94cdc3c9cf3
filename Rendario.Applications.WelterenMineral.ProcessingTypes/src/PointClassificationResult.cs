using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;

using MoreLinq;

using SpectralPoint = Rendario.Applications.WelterenMineral.BasicTypes.ISpectrum;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public class PointClassificationResult : IClassifiedPoint
    {
        public IXRayPosition Pixel { get; }

        public double SpectralMatch { get; }

        public double CountRate { get; }

        public double RawError { get; }

        public IReadOnlyDictionary<MineralVariationId, double> RawMineralConcentrations { get; }

        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionResult> MineralConcentrationsNormalised { get;}
                
        public double OriginalMineralConcentrationSum { get; }

        public SpectralPoint Spectrum { get; }

        public double AreaMicronSq { get; }

        public ICompositionalRange DominantCompositionalRange { get; }


        private PointClassificationResult(IXRayPosition pixel, double spectralMatch, double rawError, 
            IReadOnlyDictionary<MineralVariationId, double> rawMineralConcentrations, 
            IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionResult> mineralConcentrations,
            SolidSolutionCompositionalRangeId dominantCompositionalRangeId, double countRate, SpectralPoint spectrum,
            double areaMicronsSq)
        {
            Pixel = pixel;
            SpectralMatch = spectralMatch;
            RawError = rawError;
            RawMineralConcentrations = rawMineralConcentrations;

            MineralConcentrationsNormalised = mineralConcentrations;

            CountRate = countRate;
            Spectrum = spectrum;
            AreaMicronSq = areaMicronsSq;
            DominantCompositionalRange = (dominantCompositionalRangeId != null)? dominantCompositionalRangeId.CompositionalRange: null;
        }

        public static IClassifiedPoint Create(ICompositionalFlattenEngine compositionalFlattenEngine,
            IXRayPosition pixel, IList<IMineralCombinationMatch> mineralMatchCombinations, SpectralPoint spectrum,
            double edsDwellTimeMs = 0, double areaMicronsSq = 0)
        {
            IReadOnlyDictionary<MineralVariationId, double> mineralCompositionsNormalized;

            // Matric for all non solid solutions in the list
            Dictionary<SolidSolutionCompositionalRangeId, CompositionResult> matchIdList = new Dictionary<SolidSolutionCompositionalRangeId, CompositionResult>();

            // Try each sorted point until we're able to identify the most accurate SS
            // NB Although this seems like a hack - there are cases where for certain points the first match is kind of okay but due to SS sqaushing is totally invalid and the next most relevant match would've returned the right SS (as it  is)
            // Unfortunately this is when unclassified areas of the minerals (that is: holes) show up in the midle of mineral layers and spectrum result shows bit of alumina with few extra elements in pixel but let's say pixel is 60 % al so mixed with silicon
            // both should show up as top hits but al wins cuz silicon excluded. Now if we run the pixel without al we should see silicon show up as first result
            Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis.IMineralCombinationMatch mineralCoMatchResult = null;

            for (int mcom = 0; mcom < mineralMatchCombinations.Count; mcom++)
            {
                mineralCoMatchResult = mineralMatchCombinations[mcom];
                // A null entry ends the search; later entries are never tried and the point falls
                // through as unclassified if no earlier match succeeded.
                if (mineralCoMatchResult == null) break;

                mineralCompositionsNormalized = mineralCoMatchResult.MineralCompositionsNormalized;

                // Matches are tried in list order and the first one the flatten engine accepts
                // wins, so the caller's ordering decides the result.
                if (compositionalFlattenEngine.ComputeSolidSolutionComposition(mineralCompositionsNormalized, out matchIdList, true))
                {
                    // An accepted match can still give an empty composition; the engine is asked
                    // again once, and the loop stops either way.
                    if (matchIdList.Any() == false)
                    {
                        // Recompute composition to ensure cache hit; eviction issues
                        compositionalFlattenEngine.ComputeSolidSolutionComposition(mineralCompositionsNormalized, out matchIdList, true);
                        if (matchIdList.Any() == false)
                            mineralCoMatchResult = null; // Still empty: treat this point as unclassified
                        break;
                    }

                    break;
                }
                else
                {
                    matchIdList.Clear();
                    // Clearing both the map and the match means that if every entry is rejected,
                    // the point ends up unclassified with empty maps.
                    mineralCoMatchResult = null; // When set to null we correctly infer this point cannot be solid solution with this level of confidence
                }
            }

            double spectralMatch;
            double rawError;
            SolidSolutionCompositionalRangeId dominantCompositionalRangeId;
            // Unclassified points get match 0, error NaN and an empty concentration map; NaN
            // compares false with everything, so error thresholds never select them.
            if (mineralCoMatchResult == null)
            {
                spectralMatch = 0;
                rawError = double.NaN;
                dominantCompositionalRangeId = SolidSolutionCompositionalRangeId.Unclassified;
                mineralCompositionsNormalized = new Dictionary<MineralVariationId, double>();
            }
            else
            {
                spectralMatch = mineralCoMatchResult.SpectralMatch;
                rawError = mineralCoMatchResult.RawError;
                // The dominant range is the entry with the highest concentration; MaxBy returns
                // all ties and the first is taken. An empty map here would make First throw.
                dominantCompositionalRangeId = matchIdList.MaxBy(r => r.Value.Concentration).First().Key;
                mineralCompositionsNormalized = mineralCoMatchResult.MineralCompositionsNormalized;
            }

            var countRate = GetCountRate(spectrum, edsDwellTimeMs);

            return new PointClassificationResult(pixel, spectralMatch, rawError, 
                                                    mineralCompositionsNormalized,
                                                        matchIdList, dominantCompositionalRangeId, countRate, spectrum, areaMicronsSq);
        }

        /// <summary>
        /// Counts per second. With live time 0.5 s and 1000 counts the rate is 2000; with no live
        /// time and a 250 ms dwell it is 1000 / 0.25 = 4000.
        /// </summary>
        private static double GetCountRate(SpectralPoint spectrum, double edsDwellTimeMs)
        {
            if (spectrum == null)
                return 0;

            var totalCounts = spectrum.TotalCounts;

            if (spectrum.LiveTime.HasValue && spectrum.LiveTime.Value != 0)
                return totalCounts / spectrum.LiveTime.Value;
            if (edsDwellTimeMs != 0)
                return totalCounts / (edsDwellTimeMs / 1000);
            // With neither live time nor dwell time the raw count total is returned, so such rates
            // are not per second.
            return totalCounts;
        }
    }
}
