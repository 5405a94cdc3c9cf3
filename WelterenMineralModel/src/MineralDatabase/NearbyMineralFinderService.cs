/*
 * Finds the reference mineral whose element composition is closest to a given mineral.
 * FindClosestMineralTo first gets the reference minerals and spectra for the SEM configuration
 * through LoadMineralsForConfiguration. It then scores each reference mineral with
 * ComputeErrorMetric and picks one with the selector, which by default takes the lowest error. A
 * match is rejected when its error reaches MaximumChemistryDelta. Reference data is cached per
 * configuration in a shared dictionary under a lock, so later calls with the same configuration
 * reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.MineralDatabase
{
    public class NearbyMineralFinderService : INearbyMineralFinderService
    {
        /// <summary>
        /// Remembers the spectra for mineral found in the reference mineral database.
        /// </summary>
        private readonly Dictionary<ISemConfiguration, SpectraForConfiguration> _mineralSpectra = new Dictionary<ISemConfiguration, SpectraForConfiguration>();

        /// <summary>
        /// The maximum chemistry delta that we can handle before we just let it pass.
        /// </summary>
        public double MaximumChemistryDelta { get; set; }

        /// <summary>
        /// Override the way the Best Mineral is Searched
        /// </summary>
        [Obsolete]
        public Func<List<MineralDistance>, MineralDistance> SearchForClosestMineralFunc { set => this._searchForClosestMineralFunc = value; }

        /// <summary>
        /// First throws on an empty list, which is why FindClosestMineralTo returns early when
        /// there are no results. OrderBy is stable, so on tied errors the mineral enumerated first
        /// wins.
        /// </summary>
        private Func<List<MineralDistance>, MineralDistance> _searchForClosestMineralFunc = (allResults) => allResults.OrderBy(o => o.ChemistryError).First();

        public NearbyMineralFinderService()
        {
            MaximumChemistryDelta = ConfigurationParameterParser.GetDouble("MaximumChemistryDelta", 20);
        }

        public ReferenceMineralAndSpectrum FindClosestMineralTo(IMreDbContext context, Mineral mineral, ISemConfiguration configuration, out double mineralChemistryError)
        {
           // Get the reference minerals for this configuration.
            var referenceSpectraAndMinerals = LoadMineralsForConfiguration(context, configuration);

            var targetMineralChemistry = mineral.GetChemistry();

            // A single element mineral can't be approximated using database minerals because minerals are specified by combinations of elements.
            if (targetMineralChemistry.Count == 1)
            {
                // An infinite error tells the caller that no comparison was made, as opposed to a
                // real but too large distance.
                mineralChemistryError = double.PositiveInfinity;
                return null;
            }

            var allResults = ComputeChemistryDistancesBetweenMineralsAndAllOptions(
                targetMineralChemistry, referenceSpectraAndMinerals.MineralWithSpectra.Keys);

            if (!allResults.Any())
            {
                mineralChemistryError = double.PositiveInfinity;
                return null;
            }

            var result = _searchForClosestMineralFunc(allResults);
            mineralChemistryError = result.ChemistryError;

            var closestMineral = result.Mineral;

            // The limit excludes its own value: with the default of 20, an error of exactly 20
            // returns null. The error is still passed out through the out parameter.
            if (mineralChemistryError >= MaximumChemistryDelta)
            {
                return null;
            }

            return new ReferenceMineralAndSpectrum(closestMineral, referenceSpectraAndMinerals.MineralWithSpectra[closestMineral].SpectrumForClassification, mineral.Name, mineralChemistryError);
        }

        public sealed class MineralDistance
        {
            public MineralDistance(Mineral m, double e)
            {
                Mineral = m;
                ChemistryError = e;
            }

            public double ChemistryError { get; }
            public Mineral Mineral { get; }
            public override string ToString() => $"{ChemistryError} : {Mineral.Name}";
        }

        /// <summary>
        /// Produces one entry per reference mineral with no filtering, so the list is empty only
        /// when the configuration has no reference minerals.
        /// </summary>
        private static List<MineralDistance> ComputeChemistryDistancesBetweenMineralsAndAllOptions(SortedList<int, double> targetMineralChemistry, IEnumerable<Mineral> otherMinerals)
        {
            var results = new List<MineralDistance>();

            foreach (var otherMineral in otherMinerals)
            {
                var error = ComputeErrorMetric(otherMineral.GetChemistry(), targetMineralChemistry);
                results.Add(new MineralDistance(otherMineral, error));
            }

            return results;
        }

        /// <summary>
        /// This is the sum of absolute weight differences over the union of atomic numbers, and it
        /// is symmetric in its arguments. An element missing from one side counts as zero there.
        /// Example: {26:70, 8:30} against {26:60, 16:40} gives |70−60| + |30−0| + |0−40| = 80.
        /// </summary>
        public static double ComputeErrorMetric(IDictionary<int, double> mineral1Chemistry, IDictionary<int, double> mineral2Chemistry)
        {
            var keys = mineral1Chemistry.Keys.Union(mineral2Chemistry.Keys).Distinct().ToList();

            double sum = 0;

            foreach (var key in keys)
            {
                var firstValue = GetWeightOrZero(key, mineral1Chemistry);
                var secondValue = GetWeightOrZero(key, mineral2Chemistry);

                sum += Abs(firstValue - secondValue);
            }

            return sum;
        }

        private static double GetWeightOrZero(int key, IDictionary<int, double> dictionary)
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = 0;
            }

            return value;
        }

        public ISpectraForConfiguration LoadMineralsForConfiguration(IMreDbContext context, ISemConfiguration configuration)
        {
            // The lock makes the check and the insert one step, so concurrent first requests for a
            // configuration build only one SpectraForConfiguration.
            lock (_mineralSpectra)
            {
                if (!_mineralSpectra.TryGetValue(configuration, out var spectraForConfiguration))
                {
                    // The context is used only when a configuration is first loaded. Later calls
                    // return the cached entry whatever context they pass.
                    spectraForConfiguration = new SpectraForConfiguration(context, configuration);
                   _mineralSpectra.Add(configuration, spectraForConfiguration);
                }
        
                return spectraForConfiguration;
            }
        }
    }
}
