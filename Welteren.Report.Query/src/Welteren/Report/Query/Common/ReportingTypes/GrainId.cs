/*
 * Strongly typed grain id with a shared background id, plus a weight helper for classification
 * grains.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class GrainId : StronglyTypedGuid<GrainId>
    {
        /// <summary>
        /// Created once, when the type is first used; GrainInfo compares each neighbour against it
        /// to find free surface.
        /// </summary>
        public static GrainId BackgroundId { get; } = StronglyTypedGuid<GrainId>.Create(Rendario.Applications.WelterenMineral.BasicTypes.Models.Grain.BackgroundGrainId);
    }

    public static class ClassificationGrainExtensions
    {
        /// <summary>
        /// Multiplies the grain's area by its mineral's density on every call. Nothing is cached,
        /// so MergedGrain.Weight recomputes this for each grain on every read.
        /// </summary>
        public static Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams GetWeight(this IClassificationGrain grain)
        {
            return grain.Area * grain.MineralInfo.Density;
        }
    }
}
