/*
 * Builds synthetic properties for a point inside a solid-solution compositional range by blending
 * the range's end-member minerals. GetDistancesToEndMembers is the shared first step: it turns the
 * flatten engine's distance from the point to each end member into a weight from 0 to 1 and sums
 * those weights. SolidSolutionDensity, CalculateReferenceSpectrum and CalculateReferenceAssay each
 * divide by that sum to take a weighted average of density, live-time-normalised spectrum channels
 * or elemental assay values. Spectra then pass through CreateSkywalkerCalibratedSpectrum, which
 * calibrates them only when EdsSkywalkerCalibration has been set beforehand.
 */
using Rendario.Applications.WelterenMineral.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.BasicTypes.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using CommonServiceLocator;

namespace WelterenMineralModel.Measurements
{
    public class SolidSolutionCalculationService : ISolidSolutionCalculationService
    {
        /// <summary>
        /// Supplies the per-end-member distances that every weighting in this class starts from.
        /// </summary>
        private ICompositionalFlattenEngine _compositionalFlattenEngine;

        /// <summary>
        /// Resolved from the service locator once, when the instance is built, and handed to the
        /// detector calibration so it can resample calibrated spectra.
        /// </summary>
        public IPeakAlignmentResampler SpectrumResampler { get; } = ServiceLocator.Current.GetInstance<IPeakAlignmentResampler>();

        public SolidSolutionCalculationService(ICompositionalFlattenEngine compositionalFlattenEngine)
        {
            _compositionalFlattenEngine = compositionalFlattenEngine;
        }

        /// <summary>
        /// Optional; while it is null, synthetic spectra are returned without calibration.
        /// </summary>
        public IEdsDetectorCalibration EdsSkywalkerCalibration { get; set; }
        /// <summary>
        /// When set, this value replaces the end-member spectrum's own Mn FWHM on calibrated
        /// spectra only.
        /// </summary>
        public VoltageKv MnFwhm { get; set; }

        /// <summary>
        /// Weighted mean density: each end member's density times its weight over the weight total.
        /// With weights 0.75 and 0.25 (total 1.0) and densities 3.0 and 4.0, the result is 2.25 +
        /// 1.0 = 3.25.
        /// </summary>
        public double SolidSolutionDensity(IMineralDatabase mineralDatabase, SolidSolutionCompositionalRangeId compositionalRangeId,
            PointSingle speciesPosition)
        {
            SolidSolutionCompositionalRangeDefinition rangeDefinition;
            IList<MineralId> endmembers;
            double totalDistance;
            var pairs = GetDistancesToEndMembers(mineralDatabase, compositionalRangeId, speciesPosition, out rangeDefinition, out endmembers, out totalDistance);

            return pairs.Sum(w => mineralDatabase.GetMineralEntry(w.Item1).Density * w.Item2 / totalDistance);
        }

        public MineralReferenceSpectrum CalculateReferenceSpectrum(IMineralDatabase mineralDatabase, SolidSolutionCompositionalRangeId compositionalRangeId, PointSingle speciesPosition)
        {
            //if the range is "unclassified", return null. 
            if (compositionalRangeId == SolidSolutionCompositionalRangeId.Unclassified)
            {
                return null;
            }


            //get the range definition from the id. 
            SolidSolutionCompositionalRangeDefinition rangeDefinition;
            IList<MineralId> endmembers;
            double totalDistance;
            var pairs = GetDistancesToEndMembers(mineralDatabase, compositionalRangeId, speciesPosition, out rangeDefinition, out endmembers, out totalDistance);

            // The range vertices found in the database are used when there are any; otherwise the
            // code falls back to every mineral filed under the solid solution.
            var spectra = (endmembers.Any() ? endmembers.Select(m => mineralDatabase.GetMineralEntry(m).MineralReferenceSpectrum) :
                    mineralDatabase.MineralsBySolidSolutionName[rangeDefinition.SolidSolution.NameTypeSafe]
                        .Select(entry => entry.MineralReferenceSpectrum)).ToList();

            // Spectra are matched to weights by position, not by mineral id, so the two lists must
            // have the same length; a null spectrum is rejected here too.
            if (spectra.Count != pairs.Count || spectra.Any(o => o == null))
            {
                throw new ArgumentOutOfRangeException(
                    $"The mineral {rangeDefinition} had {pairs.Count} vertices, but the number of spectra retrieved for this was {spectra.Count} and they don't match");
            }

            var firstSpectrum = spectra.First();

            // Zero serves as the "not yet set" marker, so the channel width and zero-peak offset
            // come from the first spectrum whose channel width is non-zero, and all the spectra
            // are summed on that channel layout.
            double energyPerChannelKev = 0;
            int zeroPeakChannelOffset = int.MaxValue;
            double[] channelsAccumulator = null;


            for (int i = 0; i < spectra.Count; i++)
            {
                var distanceFromVertex = pairs[i].Item2;
                var spectrum = spectra[i];

                var relativeMineralProportion = distanceFromVertex / totalDistance;

                var singleSpectrum = spectrum.SpectrumForClassification;

                if (energyPerChannelKev == 0)
                {
                    energyPerChannelKev = singleSpectrum.EnergyPerChannelKeV;
                    zeroPeakChannelOffset = (int)singleSpectrum.ZeroPeakChannelOffset;
                }

                // Dividing by live time turns counts into rates so spectra acquired for different
                // times mix fairly; the rate is then scaled by this end member's share of the
                // weight total.
                var weightedSpectrumData = singleSpectrum.Points.Select(p => p / singleSpectrum.LiveTime.Value).ToArray().Select(p => p * relativeMineralProportion).ToArray();

                //sum the elements of the array
                if (channelsAccumulator == null)
                {
                    // The first weighted array becomes the accumulator, and the arrays after it
                    // are added channel by channel.
                    channelsAccumulator = weightedSpectrumData;
                }
                else
                {
                    channelsAccumulator.ElementWiseAdd(weightedSpectrumData);
                }
            }

            // The cast to long drops the fraction of each summed rate: 50 counts over a live time
            // of 100 give 0.5, and a share of 0.5 leaves 0.25, which becomes 0.
            var channelSum = channelsAccumulator.Select(d => (long) d).ToList();
            return CreateSkywalkerCalibratedSpectrum(firstSpectrum.SystemConfig, energyPerChannelKev, zeroPeakChannelOffset, channelSum, firstSpectrum.MnFWHMKv);
        }

        /// <summary>
        /// Builds the synthetic spectrum from the blended channels, then, if a calibration is set,
        /// rebuilds it from the calibrated channel counts while keeping the original channel width
        /// and zero-peak offset.
        /// </summary>
        private MineralReferenceSpectrum CreateSkywalkerCalibratedSpectrum(SystemConfiguration systemConfig, double energyPerChannelKeV, int zeroPeakChannelOffset,
            List<long> weightedSpectrumData, double? mnFWHMKv)
        {
            var mineralReferenceSpectrum = new MineralReferenceSpectrum(systemConfig, energyPerChannelKeV,
                zeroPeakChannelOffset, weightedSpectrumData, mnFWHMKv, MineralReferenceSpectrum.Type.Synthetic);
            //apply calibration
            if (EdsSkywalkerCalibration != null)
            {
                var calibratedSpectrum = EdsSkywalkerCalibration.ApplyCalibrationToSpectrum(this.SpectrumResampler, mineralReferenceSpectrum);
                // If neither MnFwhm nor the passed value is set, GetValueOrDefault gives 0.
                var mnFwhm = MnFwhm == null ? mnFWHMKv.GetValueOrDefault() : MnFwhm.Value;
                mineralReferenceSpectrum = new MineralReferenceSpectrum(systemConfig, energyPerChannelKeV,
                    zeroPeakChannelOffset, calibratedSpectrum.ChannelCounts, mnFwhm, MineralReferenceSpectrum.Type.Synthetic);
            }

            return mineralReferenceSpectrum;
        }

        /// <summary>
        /// Calculate reference assay from minerals in the given SST range.
        /// </summary>
        /// <returns></returns>
        public SortedList<int, ElementalData> CalculateReferenceAssay(IMineralDatabase mineralDatabase,
            SolidSolutionCompositionalRangeId compositionalRangeId, PointSingle speciesPosition)
        {
            //if the range is "unclassified", return null. 
            if (compositionalRangeId == SolidSolutionCompositionalRangeId.Unclassified)
            {
                return null;
            }


            //get the range definition from the id. 
            SolidSolutionCompositionalRangeDefinition rangeDefinition;
            IList<MineralId> endmembers;
            double totalDistance;
            // The weights here follow the same order as the assays below, so weighting[i] pairs
            // with endmemberMineralEntries[i].
            var weighting = GetDistancesToEndMembers(mineralDatabase, compositionalRangeId, speciesPosition, out rangeDefinition, out endmembers, out totalDistance);

            var endmemberMineralEntries = (endmembers.Any() ? endmembers.Select(m => mineralDatabase.GetMineralEntry(m).ElementalAssay) :
                    mineralDatabase.MineralsBySolidSolutionName[rangeDefinition.SolidSolution.NameTypeSafe]
                        .Select(entry => entry.ElementalAssay)).ToList();
            //for each element, get a list of all values.

            var allValues = endmemberMineralEntries.Select(assay =>
            {
                // Each assay is spread into a dense array indexed by atomic number, so positions 0
                // to 95 are valid, and elements an assay lacks read as 0.
                var allElements = new double[92 + 3 + 1]; //92 is the max atomic number
                assay.ForEach(kvp => { allElements[kvp.Key.AtomicNumber] = kvp.Value; });
                return allElements.ToList();
            }).ToList();

            var first = endmemberMineralEntries.First();
            // For each element index the lambda takes lists[i] as end member i's value, multiplies
            // it by that member's weight and divides by the weight total, giving a weighted mean
            // per element.
            var totalAssay = allValues.ZipFunction(lists =>
            {
                double value = 0;
                for (int i = 0; i < lists.Length; i++)
                {
                    value += lists[i] * weighting[i].Item2;
                }

                value /= totalDistance;
                return value;
            }).ToList();

            var weightedAverageAssay = new SortedList<int, ElementalData>();
            for (var i = 0; i < totalAssay.Count(); i++)
            {
                // Only elements with a positive blended value are kept here; their ZAF factors and
                // peak fraction are NaN because no measurement lies behind them.
                if (totalAssay[i] > 0)
                {
                    weightedAverageAssay.Add(i, new ElementalData(new ZafFactor(double.NaN, double.NaN, double.NaN), new PeakComposition(ElementalPeak.K, double.NaN), totalAssay[i]));
                }
            }

            //make sure all elements have a reference assay value, instead of varying per spectrum. 
            AddOptionalElements(weightedAverageAssay, endmemberMineralEntries);
            return weightedAverageAssay;
        }

        /// <summary>
        /// Adds a zero-valued entry for every element that appears in any end-member assay but did
        /// not make it into the averaged result, so each range reports the same element set.
        /// </summary>
        private void AddOptionalElements(IDictionary<int, ElementalData> weightedAverageAssay, IEnumerable<IReadOnlyDictionary<QSElement, double>> endmemberMineralEntries)
        {
            // The Where clause runs lazily during the loop, so once an element has been added its
            // later occurrences in other assays fail ContainsKey and are not added twice.
            var optionalElements = endmemberMineralEntries.SelectMany(assay => assay.Keys).Where(qsElement => !weightedAverageAssay.ContainsKey(qsElement.AtomicNumber));
            foreach (var element in optionalElements)
            {
                weightedAverageAssay.Add(element.AtomicNumber, new ElementalData(new ZafFactor(double.NaN, double.NaN, double.NaN), new PeakComposition(ElementalPeak.K, double.NaN), 0));
            }
        }

        private List<Tuple<MineralId, double>> GetDistancesToEndMembers(IMineralDatabase mineralDatabase, SolidSolutionCompositionalRangeId compositionalRangeId, PointSingle speciesPosition, out SolidSolutionCompositionalRangeDefinition rangeDefinition, out IList<MineralId> endmembers, out double totalDistance)
        {
            // The out value is the sum of the weights, not of raw distances; if every weight is 0
            // it stays 0, and the callers' divisions then give NaN.
            totalDistance = 0;
            var compositionalRange = compositionalRangeId.CompositionalRange;
            rangeDefinition = mineralDatabase.SolidSolutionCompositionalRanges[compositionalRangeId.SolidSolutionName];


            //see if the current bucket matches one of the edges in the tetrahedron. 
            var mineralsForSolidSolution = mineralDatabase.MineralsBySolidSolutionName[rangeDefinition.SolidSolution.NameTypeSafe];

            // End members are the range's vertices that also exist as database minerals of this
            // solid solution; the list can be empty.
            endmembers = rangeDefinition.Vertices(mineralDatabase).Intersect(mineralsForSolidSolution.Select(o => o.Id)).ToList();

            //flatten point 
            var pairs = _compositionalFlattenEngine.SpeciesDistance(compositionalRange, rangeDefinition, speciesPosition);

            var distanceWeightedPairs = new List<Tuple<MineralId, double>>();
            foreach (var pair in pairs)
            {
                var mineralId = pair.Item1;
                //zero to one by distance. 
                var relativeDistance = pair.Item2 / CompositionalFlattenFactory.MaximumExtent;

                // Closer end members get larger weights: a distance of half the extent gives 0.5,
                // and any distance at or beyond the extent is clamped to 0.
                var diffInWeightedCounts = MathEx.Clamp(1 - relativeDistance, 0, 1);

                distanceWeightedPairs.Add(Tuple.Create(mineralId, diffInWeightedCounts));
                totalDistance += diffInWeightedCounts;
            }

            return distanceWeightedPairs;
        }
    }
}
