/*
 * Renders one grayscale texture pyramid for each Bool or Numeric custom property, using a page of
 * classified pixels. RenderPyramid takes the property names from the first variation in the
 * database. It builds one function per name that turns a compositional range entry into a
 * normalised value. It then runs one threaded loop iteration per property, and each iteration
 * fills its own pyramid queue with confidence-weighted sums per pixel. Cancellation is checked
 * before any work starts and again before each pixel.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using System.Collections.Generic;
using System.Linq;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class CustomPropertiesRenderer : IRenderer {
        private readonly IMineralDatabase _mineralDatabase;

        public CustomPropertiesRenderer(IMineralDatabase mineralDatabase) {
            _mineralDatabase = mineralDatabase;
        }

        /// <summary>
        /// Returns at once if cancellation was already requested, so no pyramid is created.
        /// </summary>
        public void RenderPyramid(BasicPyramidParams param) {
            if (param.Token.IsCancellationRequested)
                return;

            // Only these two types become layers; properties of any other type in the first
            // variation get no pyramid.
            var propertyTypesForPyramidGeneration = new List<TypeEnum> {
            TypeEnum.Bool,
            TypeEnum.Numeric
        };

            // Names come from the first variation only. First() throws if the database holds no
            // variations.
            var propertyNames = _mineralDatabase.VariationsById.First().Value.CustomProperties
                .Where(prop => propertyTypesForPyramidGeneration.Contains(prop.Value.PropertyDataType))
                .Select(prop => prop.Key)
                .ToList();

            // Built completely before the parallel loop starts, so worker threads only look
            // functions up and never add to the dictionary.
            var propertyFunctors = new Dictionary<string, System.Func<CompositionalRangeEntry, double>>();

            foreach (var thisProperty in propertyNames) {
                System.Func<CompositionalRangeEntry, double> propertyFunctor = null;

                // Each lambda captures this iteration's own loop variable, so every functor keeps
                // its own property name.
                if (thisProperty == "Density")
                {
                    // Density is read from the entry's Density member, not from CustomProperties,
                    // but is still divided by the database maximum for that name.
                    propertyFunctor = cr => cr.Density / _mineralDatabase.MaxCustomPropertyValues[thisProperty];
                }
                else
                {
                    // Numeric values are divided by the database maximum for that name, and a null
                    // value counts as 0; for example, 3.0 with a maximum of 6.0 gives 0.5. A
                    // boolean true gives 1.0, and false or null gives 0.0. Any other property
                    // subtype gives 0.
                    propertyFunctor = compositionalRangeEntry => {
                        CustomMineralProperty property = compositionalRangeEntry.CustomProperties[thisProperty];

                        var customNumericMineralProperty = property as CustomNumericMineralProperty;
                        if (customNumericMineralProperty != null)
                            return (customNumericMineralProperty.Value ?? 0.0) / _mineralDatabase.MaxCustomPropertyValues[thisProperty];

                        var customBooleanMineralProperty = property as CustomBooleanMineralProperty;
                        if (customBooleanMineralProperty != null)
                            return customBooleanMineralProperty.Value.GetValueOrDefault() == true ? 1.0 : 0.0;

                        return 0;
                    };
                }

                propertyFunctors[thisProperty] = propertyFunctor;
            }
            
            // One iteration per property, and each writes its own texture pyramid from the same
            // pixel page.
            ParallelForLoopExtensions.RunForLoopInParallelUsingThreads(propertyNames.Count, i => {
                // i runs from 0 to Count - 1, and ElementAt on a List reads that index directly.
                var targetPropertyName = propertyNames.ElementAt(i);

                // The using block disposes the pyramid and its queue when the iteration ends,
                // including the early return on cancellation.
                using (var pyramidAndQueue =
                       param.RenderSink.CreateTexturePyramid(TextureLayer.GetOrCreate(targetPropertyName), param.ImageSize)) {
                    foreach (var pixel in param.ClassifiedPixelsPage) {
                        if (param.Token.IsCancellationRequested)
                            return;

                        // Pixels with no confidence or zero confidence are not queued.
                        if (!pixel.AnalysisConfidence.HasValue || pixel.AnalysisConfidence.Value == 0) continue;

                        // Confidence-weighted sum over the pixel's compositions. Values 0.6 and
                        // 0.4 with normalised properties 0.5 and 1.0 give 0.6*0.5 + 0.4*1.0 = 0.7.
                        // Ids the database cannot resolve add 0.
                        var normalizedPropertyValue = 
                            pixel.EncodedComposition
                                .Sum(o => {
                                    var confidenceValue = o.Value;
                                    SolidSolutionCompositionalRangeId id = 
                                        _mineralDatabase.FindCompositionalRangeFromRawGuid(o.CompositionalRangeId);

                                    // A raw id that does not resolve to a range contributes 0
                                    // instead of failing the lookup below.
                                    if (id == null)
                                        return 0;

                                    CompositionalRangeEntry entry = _mineralDatabase.CompositionalRangesById[id];
                                    
                                    // Every name in propertyNames was given a functor above, so
                                    // this lookup succeeds for names taken from that list.
                                    if (propertyFunctors.TryGetValue(targetPropertyName, out var functor))
                                        return functor(entry) * confidenceValue;

                                    return 0;
                                });

                        // The weighted sum becomes the pixel's intensity, and the sink spreads it
                        // over the pixel's masked represented region.
                        param.RenderSink.EnqueueResultForRendering(pixel, normalizedPropertyValue,
                            pyramidAndQueue.Queue);
                    }
                }
            },
            "Texture Pyramid Rendering Thread", 0);

            
        }
    }
}
