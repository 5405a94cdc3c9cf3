/*
 * Gathers a set of grains under one reporting-group entry. Area, free-surface perimeter and weight
 * are summed afresh from the Grains dictionary on each read, so they follow any later change to
 * it. MergedPerimeter subtracts the shared boundary recorded through
 * AddSharedPerimeterBetweenFusedGrains. ReportingParticle later totals these values per reporting
 * group.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class MergedGrain : IMergedGrain
    {
        public ISecondaryListEntry ReportingGroupInfo { get; }

        /// <summary>
        /// Keyed by GrainId, so a grain appears at most once; callers fill it directly.
        /// </summary>
        public Dictionary<GrainId, IClassificationGrain> Grains { get; } = new Dictionary<GrainId, IClassificationGrain>();

        public MergedGrain(ISecondaryListEntry reportingGroupInfo)
        {
            ReportingGroupInfo = reportingGroupInfo;
        }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared Area => Grains.Values.Select(g => g.Area).Sum();

        public Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons FreeSurfacePerimeter => Grains.Values.Select(g => g.FreeSurfacePerimeter).Sum();

        public Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams Weight => Grains.Values.Select(g => g.GetWeight()).Sum();

        private Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons _internalSharedPerimeterMicrons = Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons>.Create(0);

        /// <summary>
        /// Each call applies Add to the running total held in _internalSharedPerimeterMicrons and
        /// does not keep Add's result; nothing else touches that total.
        /// </summary>
        public void AddSharedPerimeterBetweenFusedGrains(Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons microns)
        {
            _internalSharedPerimeterMicrons.Add(microns);
        }

        /// <summary>
        /// Sum of the member perimeters less the recorded shared length: grains of 40 and 30 with
        /// 10 recorded give 60.
        /// </summary>
        public Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons MergedPerimeter => Grains.Values.Select(g => g.Perimeter).Sum() - _internalSharedPerimeterMicrons;

        public override string ToString()
        {
            return $"[{ReportingGroupInfo.Id}]-{ReportingGroupInfo.Name} {Grains.Count} grains, {Area}, {Weight}, {MergedPerimeter} perimeter ({FreeSurfacePerimeter} external perimeter)";
        }
    }
}
