/*
 * Summarizes one particle per reporting group and answers report queries from that summary. The
 * constructor stores the particle and its merged grains. CalculateReportData then folds each
 * merged grain's area, free-surface perimeter and weight into a MineralTotals keyed by its
 * reporting group id. Totals, per-group values and percentages all come from that dictionary,
 * which is not refreshed if the merged grains change later. ParticleWeight and ParticleDensity
 * pass through the source particle's own figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class ReportingParticle : IReportingParticle
    {
        public IReadOnlyList<IMergedGrain> MergedGrains { get; }

        public IParticleInfo SourceParticle { get; }

        public ReportingParticle(IParticleInfo particle, IReadOnlyList<IMergedGrain> mergedGrains)
        {
            SourceParticle = particle;
            MergedGrains = mergedGrains;
            // Must run after both properties are set, because it iterates MergedGrains. The
            // summary dictionary already exists here, since field initializers run before the
            // constructor body.
            CalculateReportData();
        }

        /// <summary>
        /// One entry for each reporting group id found among the merged grains; only
        /// CalculateReportData fills it.
        /// </summary>
        readonly Dictionary<SecondaryListEntryId, MineralTotals> particleAggregateSummary = new Dictionary<SecondaryListEntryId, MineralTotals>();

        /// <summary>
        /// Returns the extracted total for a group, or a zero of the same type when no merged grain
        /// in this particle belongs to that group, so callers never see a missing key.
        /// </summary>
        private T GetTotalValueImplOrZero<T>(SecondaryListEntryId reportingGroupId, Func<MineralTotals, T> extractor) where T : Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<T>, new()
        {
            if (particleAggregateSummary.TryGetValue(reportingGroupId, out MineralTotals totals))
            {
                return extractor(totals);
            }
            return Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<T>.Zero();
        }

        private T GetPropertySum<T>(Func<MineralTotals, T> extractor) where T : Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<T>, new()
        {
            return particleAggregateSummary.Select(p => extractor(p.Value)).Sum();
        }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared TotalAreaFromGrains => GetPropertySum(o => o.AreaMicronsSquared);

        /// <summary>
        /// Sums free-surface perimeters, since those are what CalculateReportData stores as
        /// ParticlePerimeterMicrons, not the grains' full perimeters.
        /// </summary>
        public Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons TotalPerimeterFromGrains => GetPropertySum(o => o.ParticlePerimeterMicrons);

        public Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams TotalWeightFromGrains => GetPropertySum(o => o.Weight);

        public Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams ParticleWeight =>  SourceParticle.Weight;

        public Rendario.Applications.WelterenMineral.Report.Query.Common.Densitygcm3 ParticleDensity =>  SourceParticle.Density;

        /// <summary>
        /// Builds a new dictionary of keys and current weights on every read; MineralArea does the
        /// same for areas.
        /// </summary>
        public IReadOnlyDictionary<SecondaryListEntryId, Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams> MineralWeight => particleAggregateSummary.ToDictionary(o => o.Key, o => o.Value.Weight);

        public IReadOnlyDictionary<SecondaryListEntryId, Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared> MineralArea => particleAggregateSummary.ToDictionary(o => o.Key, o => o.Value.AreaMicronsSquared);

        /// <summary>
        /// Returns the summary's live key collection, not a copy.
        /// </summary>
        public IReadOnlyCollection<SecondaryListEntryId> MineralsWithinParticleIds => particleAggregateSummary.Keys;

        public ParticleId Id => SourceParticle.Id;

        /// <summary>
        /// Counts merged grains, not the individual grains inside them.
        /// </summary>
        public int TotalGrains => MergedGrains.Count;

        /// <summary>
        /// Divides a group's free-surface perimeter by the sum over all groups and passes the ratio
        /// to Percentage.Create unscaled: 30 out of 120 gives 0.25. A group absent from the
        /// particle gives zero.
        /// </summary>
        public Rendario.Applications.WelterenMineral.Report.Query.Common.Percentage GetPercentageOfPerimeterForReportingGroup(SecondaryListEntryId reportingGroupId)
        {
            Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons ret = GetTotalValueImplOrZero(reportingGroupId, o => o.ParticlePerimeterMicrons);
            return Rendario.Applications.WelterenMineral.Report.Query.Common.Percentage.Create(ret.Value / TotalPerimeterFromGrains.Value);
        }

        /// <summary>
        /// Same ratio for area, e.g. 50 of 200 gives 0.25.
        /// </summary>
        public Rendario.Applications.WelterenMineral.Report.Query.Common.Percentage GetAreaPercentageForReportingGroup(SecondaryListEntryId reportingGroupId)
        {
            Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared ret = GetAreaForReportingGroup(reportingGroupId);
            return Rendario.Applications.WelterenMineral.Report.Query.Common.Percentage.Create(ret.Value / TotalAreaFromGrains.Value);
        }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared GetAreaForReportingGroup(SecondaryListEntryId reportingGroupId)
        {
            return GetTotalValueImplOrZero(reportingGroupId, o => o.AreaMicronsSquared);
        }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams GetMineralWeightForReportingGroup(SecondaryListEntryId reportingGroupId)
        {
            return GetTotalValueImplOrZero(reportingGroupId, o => o.Weight);
        }

        /// <summary>
        /// Throws a plain Exception if the summary already has entries, so the totals are never
        /// folded in twice.
        /// </summary>
        void CalculateReportData()
        {
            if (particleAggregateSummary.Any())
                throw new Exception();

            foreach (var mineralWithinParticle in MergedGrains)
            {
                var reportingGroupId = mineralWithinParticle.ReportingGroupInfo.Id;
                // The first merged grain of a group creates its totals, and later grains of that
                // group add to the same entry: areas of 10 and then 15 give 25.
                if (!particleAggregateSummary.TryGetValue(reportingGroupId, out MineralTotals particleAggregateData))
                {
                    particleAggregateSummary[reportingGroupId] = particleAggregateData = new MineralTotals();
                }
                // Each Add is applied to a field of the MineralTotals object held in the
                // dictionary, and its result is not kept.
                particleAggregateData.AreaMicronsSquared.Add(mineralWithinParticle.Area);
                particleAggregateData.ParticlePerimeterMicrons.Add(mineralWithinParticle.FreeSurfacePerimeter);
                particleAggregateData.Weight.Add(mineralWithinParticle.Weight);
            }
        }

        /// <summary>
        /// Accumulator for one reporting group; each field starts at the zero of its own type.
        /// </summary>
        class MineralTotals
        {
            internal Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons ParticlePerimeterMicrons = Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons>.Zero();
            internal Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared AreaMicronsSquared = Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared>.Zero();
            internal Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams Weight = Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams>.Zero(); 
            public override string ToString()
            {
                return $"{AreaMicronsSquared}, {Weight}, {ParticlePerimeterMicrons}";
            }
        }
    }
}
