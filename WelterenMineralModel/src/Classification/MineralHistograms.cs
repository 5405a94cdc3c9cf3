/*
 * Builds and fills 256-bin histograms for one recipe: one per recipe mineral, one per numeric
 * mineral-level property descriptor, one per numeric measured-item descriptor, and one per element
 * with atomic number 1 to 92. Create loads the recipe and property descriptors from a read-only
 * database context and hands them to the constructor. The constructor builds every histogram and
 * then locks all of them for batch updates. Callers feed results through UpdateHistograms and
 * UpdateElements, then call FlushDeferredHistogramUpdates to release those locks.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Database;
using WelterenMineralModel.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Mre.Business;

namespace WelterenMineralModel.Classification
{
    public class MineralHistograms : ICompositionHistograms
    {
        private readonly IMineralDatabase _mineralDatabase;
        /// <summary>
        /// Per recipe mineral, maps property descriptor id to a number: doubles are kept as they
        /// are and booleans become 1.0 or 0, so textural values can be weighted by concentration.
        /// </summary>
        private readonly IDictionary<MineralId, Dictionary<PropertyDescriptorId, double>> _mineralProperties;
        /// <summary>
        /// Id of the measured descriptor named SpectralMatch, or null when there is none, in which
        /// case UpdateHistograms skips the spectral match value.
        /// </summary>
        private readonly PropertyDescriptorId _spectralmatchId;

        /// <summary>
        /// Lock handles from LockForBatchUpdates for every histogram, held from construction until
        /// FlushDeferredHistogramUpdates disposes them and sets this to null.
        /// </summary>
        private IEnumerable<IDisposable> _histogramDeferredUpdateSet;

        public static MineralHistograms Create(IXRayDbContextFactory dbFactory, RecipeId recipeId,
            ISemConfiguration semConfiguration, IMineralDatabase mineralDatabase)
        {
            // The constructor below runs inside this using block, so all reads from the recipe's
            // minerals, including their property lists, happen before the context is disposed.
            using (var context = dbFactory.Connect(DbConnectMode.ReadOnly))
            {
                var pdBusiness = new PropertyDescriptorBusiness(context);
                var mineralProperties = pdBusiness.GetMineralPropertyDescriptors();
                var measuredProperties = pdBusiness.GetMeasuredItemPropertyDescriptors();

                var desiredGuid = recipeId.AsGuid;
                IQueryable<Recipe> recipes = context.RecipesList;

                // Eager loading of rule sets and their minerals, without change tracking, is
                // applied only to XRayDbContext; other context types query RecipesList as given.
                if (context is XRayDbContext)
                {
                    recipes = recipes
                        .AsNoTracking()
                        .Include(r => r.RuleSets)
                        .Include(r => r.RuleSets.Select(rs => rs.Mineral));
                }

                // SingleOrDefault returns null when no recipe has the Guid, which is handled
                // below, and throws if more than one recipe does.
                var recipe = recipes.SingleOrDefault(r => r.Guid == desiredGuid);
                if (recipe == null)
                {
                    throw new RecipeMissingException(string.Format("Unable to find {0} in the recipe table", recipeId));
                }

                return new MineralHistograms(GetMineralsForRecipe(recipe, semConfiguration),
                    mineralDatabase, mineralProperties, measuredProperties);
            }
        }

        private static IReadOnlyCollection<Mineral> GetMineralsForRecipe(Recipe recipe, ISemConfiguration semConfiguration)
        {
            // Keeps only the mineral from each mineral and spectra pair; ToList materializes the
            // list while the context is still open.
            return recipe
                .GetMineralsAndSpectraForConfiguration(semConfiguration)
                .Select(m => m.Item1).ToList();
        }


        public MineralHistograms(IReadOnlyCollection<Mineral> minerals, IMineralDatabase mineralDatabase,
            IEnumerable<PropertyDescriptor> mineralProperties, IEnumerable<PropertyDescriptor> measuredProperties)
        {
            _mineralDatabase = mineralDatabase;
            Minerals = CreateMineralHistograms(minerals);
            Textures = CreateTexturalHistograms(mineralProperties);
            MeasuredProperties = CreateMeasuredPropertyHistograms(measuredProperties);
            Elements = CreateElementHistograms();
            // The same name lookup serves all three ids; each is null when no measured descriptor
            // has that name.
            BsePropertyDescriptorId = CreateBsePropertyDescriptor(measuredProperties, "BSE");
            SpectralMatchPropertyDescriptorId = CreateBsePropertyDescriptor(measuredProperties, "SpectralMatch");
            CountRatePropertyDescriptorId = CreateBsePropertyDescriptor(measuredProperties, "CountRate");
            _mineralProperties = GetCustomMineralProperties(minerals);
            _spectralmatchId = measuredProperties.FirstOrDefault(p => p.Name == "SpectralMatch")?.Id;
            // Runs last so that every histogram built above, across all four dictionaries, is
            // locked for batch updates until the flush.
            _histogramDeferredUpdateSet = AcquireDeferredHistogramUpdateCache(Minerals.Values
                .Concat(Textures.Values)
                .Concat(MeasuredProperties.Values)
                .Concat(Elements.Values));
        }

        private static Dictionary<MineralId, Histogram> CreateMineralHistograms(IEnumerable<Mineral> minerals)
        {
            // Mineral histograms span 0 to 100 because UpdateHistograms scales fractional
            // concentrations to percent; a duplicate mineral id makes ToDictionary throw.
            return minerals.ToDictionary(mineral => mineral.Id, mineral => Histogram.CreateHistogram(256, 0, 100));
        }

        private IDictionary<int, Histogram> CreateElementHistograms()
        {
            // Element Z number is 1 through 92
            return Enumerable.Range(1, 92).ToDictionary(z => z, z => Histogram.CreateHistogram(256, 0, 100));
        }

        private static PropertyDescriptorId CreateBsePropertyDescriptor(IEnumerable<PropertyDescriptor> availablePropertyDescriptors, string desiredPropertyName)
        {
            var descriptor = availablePropertyDescriptors.FirstOrDefault(p => p.Name == desiredPropertyName);
            return descriptor?.Id;
        }

        private static IEnumerable<IDisposable> AcquireDeferredHistogramUpdateCache(
            IEnumerable<Histogram> histograms)
        {
            // ToList makes each LockForBatchUpdates call happen now; a lazy Select would only take
            // the locks when the set was first enumerated, which is at flush time.
            return histograms.Select(h => h.LockForBatchUpdates()).ToList();
        }

        private static Dictionary<PropertyDescriptorId, Histogram> CreateTexturalHistograms(IEnumerable<PropertyDescriptor> mineralProperties)
        {
            return CreateTexturalHistogramsImpl(mineralProperties, ParentTypeEnum.Mineral);
        }

        private static Dictionary<PropertyDescriptorId, Histogram> CreateMeasuredPropertyHistograms(IEnumerable<PropertyDescriptor> mineralProperties)
        {
            return CreateTexturalHistogramsImpl(mineralProperties, ParentTypeEnum.MeasuredItem);
        }

        private static Dictionary<PropertyDescriptorId, Histogram> CreateTexturalHistogramsImpl(
            IEnumerable<PropertyDescriptor> mineralProperties, ParentTypeEnum requiredType)
        {
            var texturalProperties = new Dictionary<PropertyDescriptorId, Histogram>();

            foreach (var mineralProperty in mineralProperties)
            {
                // Every descriptor passed in must have the required parent type, even a
                // non-numeric one, otherwise construction fails with ArgumentException.
                if (mineralProperty.ParentType != requiredType)
                {
                    throw new System.ArgumentException(
                        $"Property {mineralProperty.Name} should be custom but wasn't");
                }

                // Only numeric descriptors get a histogram, so non-numeric ones have no key here
                // and are never updated.
                if (mineralProperty.DataType == TypeEnum.Numeric)
                {
                    // A missing bound becomes 0: MinRange null with MaxRange 5 gives a 0 to 5
                    // histogram, and both null gives 0 to 0.
                    var minRange = mineralProperty.MinRange.HasValue ? (float)mineralProperty.MinRange : 0;
                    var maxRange = mineralProperty.MaxRange.HasValue ? (float)mineralProperty.MaxRange : 0;
                    texturalProperties[mineralProperty.Id] = Histogram.CreateHistogram(256, minRange, maxRange);
                }
            }

            return texturalProperties;
        }

        private Dictionary<MineralId, Dictionary<PropertyDescriptorId, double>> GetCustomMineralProperties(IEnumerable<Mineral> minerals)
        {
            var mineralProperties = new Dictionary<MineralId, Dictionary<PropertyDescriptorId, double>>();

            foreach (var mineral in minerals)
            {
                var propertyValues = new Dictionary<PropertyDescriptorId, double>();

                var mineralProperties2 = mineral.ListProperties.ToList();

                foreach (var mineralProperty in mineralProperties2)
                {
                    var propertyDescriptorId = mineralProperty.PropertyDescriptor.Id;
                    // A double value takes precedence over a boolean; a property with neither is
                    // left out, which counts as zero in GetMineralPropertyValue.
                    if (mineralProperty.ValueDouble.HasValue)
                    {
                        propertyValues[propertyDescriptorId] = mineralProperty.ValueDouble.Value;
                    }
                    else if (mineralProperty.ValueBoolean.HasValue)
                    {
                        propertyValues[propertyDescriptorId] = mineralProperty.ValueBoolean.Value ? 1.0 : 0;
                    }
                }
                mineralProperties[mineral.Id] = propertyValues;
            }

            return mineralProperties;
        }

        private MineralId LookupMineralId(MineralVariationId id)
        {
            // Maps a classified variation to the id of its reference mineral, so variations of one
            // mineral share a histogram.
            return _mineralDatabase.VariationsById[id].ReferenceMineralEntry.Id;
        }

        private double GetMineralPropertyValue(PropertyDescriptorId id, IEnumerable<KeyValuePair<MineralId, double>> mineralConcentrations)
        {
            // Concentration-weighted sum over the present minerals: A at 0.6 with value 2.65 and B
            // at 0.4 without the property give 0.6 × 2.65 = 1.59. The _mineralProperties indexer
            // throws for a mineral outside the recipe.
            double sum = mineralConcentrations.Sum(m =>
            {
                double propertyValue;
                return _mineralProperties[m.Key].TryGetValue(id, out propertyValue) ? propertyValue * m.Value : 0;
            });
            return sum;
        }

        public void UpdateElements(IEnumerable<ElementConcentration> elementConcentrations)
        {
            // Null input is ignored rather than treated as an error.
            if (elementConcentrations == null) {return;}

            foreach (var elementConcentration in elementConcentrations)
            {
                // Fractions are scaled to percent to fit the 0 to 100 range, so 0.25 lands at 25;
                // an atomic number outside 1 to 92 has no histogram, and the indexer throws.
                Elements[elementConcentration.AtomicNumber].AddOne((float) (elementConcentration.Concentration * 100.0));
            }
        }

        public void UpdateHistograms(IEnumerable<KeyValuePair<MineralVariationId, double>> classification, double spectralMatch)
        {
            // Store individual mineral concentrations in dictionary
            var mineralConcentrations = new Dictionary<MineralId, double>();
            foreach (var kvp in classification)
            {
                // Variations of the same mineral resolve to one id and are merged under that key
                // by AddToTotal.
                var mineralId = LookupMineralId(kvp.Key);
                double concentration = kvp.Value;
                mineralConcentrations.AddToTotal(mineralId, concentration);
            }

            // Concentrations are scaled to percent to match the 0 to 100 range.
            foreach (var kvp in mineralConcentrations)
            {
                // Minerals absent from this classification receive no count; a mineral outside the
                // recipe has no histogram and throws KeyNotFoundException.
                Minerals[kvp.Key].AddOne((float) (kvp.Value * 100.0));
            }

            // store texture layers
            foreach (var kvp in Textures)
            {
                var propertyDescriptorId = kvp.Key;
                var histogram = kvp.Value;
                // Every textural histogram gets one value per call, which is zero when no present
                // mineral has the property.
                float texturalValue = (float) GetMineralPropertyValue(propertyDescriptorId, mineralConcentrations);
                histogram.AddOne(texturalValue);
            }

            if (_spectralmatchId != null)
            {
                // Spectral match is added unscaled; a histogram exists for it only if the
                // SpectralMatch descriptor is numeric.
                MeasuredProperties[_spectralmatchId].AddOne((float)spectralMatch);
            }
        }

        public void FlushDeferredHistogramUpdates()
        {
            // The null check makes every flush after the first do nothing.
            if (_histogramDeferredUpdateSet != null)
            {
                _histogramDeferredUpdateSet.ForEach(d=>d.Dispose());
                _histogramDeferredUpdateSet = null;
            }
        }

        #region Public access to histograms

        /// <summary>
        /// Provides access to the histograms so they can be rendered for debugging purposes
        /// </summary>
        public IDictionary<MineralId, Histogram> Minerals { get; private set; }

        /// <summary>
        /// Histograms for numeric mineral-level property descriptors, filled with
        /// concentration-weighted property values.
        /// </summary>
        public IDictionary<PropertyDescriptorId, Histogram> Textures { get; private set; }

        /// <summary>
        /// Histograms for numeric measured-item descriptors; of these, UpdateHistograms fills only
        /// the spectral match histogram.
        /// </summary>
        public IDictionary<PropertyDescriptorId, Histogram> MeasuredProperties { get; private set; }

        public IDictionary<int, Histogram> Elements { get; private set; }

        public PropertyDescriptorId BsePropertyDescriptorId { get; private set; }
        public PropertyDescriptorId SpectralMatchPropertyDescriptorId { get; private set; }
        public PropertyDescriptorId CountRatePropertyDescriptorId { get; private set; }

        #endregion
    }
}
