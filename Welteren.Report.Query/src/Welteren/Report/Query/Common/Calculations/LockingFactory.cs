/*
 * Builds a locking report for a contiguous window of particles, once per liberation report type.
 * CalculateLocking runs three stages in a fixed order. ComputeLockingSummary walks the window in
 * parallel, adding each mineral's percentage into a per-category histogram and keeping every
 * particle's constituents. ComputeParticleDetailReport indexes those constituents by mineral and
 * locking category, then splits each histogram value among the other minerals found in the same
 * particles. RemoveUnreportedMineralsFromSummary drops minerals whose histogram totals zero and
 * packages summary and details per liberation type.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using Rendario.Applications.WelterenMineral.Utils;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Welteren.Report.Query.Common.Calculations
{
    public class LockingFactory : LiberationBaseFactory
    {
        /// <summary>
        /// Passed into every ParticleConstituents built during the summary pass, and echoed on the
        /// returned report as LockingPercentThreshold.
        /// </summary>
        public Percentage LockingThreshold { get; set; } = Percentage.Create(0.9);
        /// <summary>
        /// Caps MaxDegreeOfParallelism for the summary loop; defaults to the machine's logical
        /// processor count.
        /// </summary>
        public int Threads { get; set; } = Environment.ProcessorCount;
        
        public LockingFactory(ISecondaryParticles particles) : base(particles)
        {
        }

        /// <summary>
        /// particlesToSkip and maxParticles select a window of the particle array; a skip at or
        /// beyond the particle count yields an empty window, all-zero histograms and therefore an
        /// empty Summary.
        /// </summary>
        public SecondaryLockingReport CalculateLocking(int particlesToSkip = 0, int maxParticles = Int32.MaxValue)
        {
            List<ParticleId> processedParticles;
            // The detail pass reads both the histogram values and the stored constituents produced
            // here, so it must run after this call.
            LockingReportSummary lockingReport = ComputeLockingSummary(particlesToSkip, maxParticles, out processedParticles);
            var detailedLocking = ComputeParticleDetailReport(lockingReport);
            var filteredReport = RemoveUnreportedMineralsFromSummary(lockingReport, detailedLocking);

            return new SecondaryLockingReport()
            {
                SourceData = _allParticles,
                Results = filteredReport,
                LockingPercentThreshold = LockingThreshold,
                ProcessedParticles = processedParticles
            };
        }

        /// <summary>
        /// Fills, for each liberation type, each mineral's percentage per locking category, plus
        /// the per-particle constituents, indexed by position within the processed range.
        /// </summary>
        private LockingReportSummary ComputeLockingSummary(int particlesToSkip, int maxParticles, out List<ParticleId> processedParticles)
        {
            // Used as a concurrent set because Parallel.For bodies add ids at the same time;
            // AddOrUpdate with a constant value makes a repeated id harmless.
            var processedParticleStore = new ConcurrentDictionary<ParticleId, bool>();
            var reportedMinerals = _allParticles.SecondaryList.ReportingGroups.Keys;
            // Every reported mineral and category gets a zero entry up front, so the parallel loop
            // only updates existing ConcurrentDictionary entries and only reads the outer
            // dictionaries. A contribution for a mineral outside ReportingGroups would throw
            // KeyNotFoundException when stored.
            var lockingSummary = CreateLockingSummary(reportedMinerals);

            var particleCount = _allParticles.Particles.Length;
            var firstParticle = System.Math.Min(particlesToSkip, particleCount);
            // Example: 1000 particles, skip 950 and max 100 gives firstParticle 950 and
            // particlesInReport min(100, 50) = 50.
            var particlesInReport = System.Math.Min(maxParticles, particleCount - firstParticle);

            // The loop indexes this by every LiberationReportType value, so it needs an entry for
            // each one; slots are indexed by window position i and each slot is written by exactly
            // one iteration.
            Dictionary<LiberationReportType, ParticleConstituents[]> liberationParticles = new Dictionary<LiberationReportType, ParticleConstituents[]>()
            {
                {LiberationReportType.Area, new ParticleConstituents[particlesInReport] },
                {LiberationReportType.Perimeter, new ParticleConstituents[particlesInReport] }
            };

            _particlesProcessedForReport = 0;
            Parallel.For(0, particlesInReport, new ParallelOptions() { MaxDegreeOfParallelism = Threads},
                          (i, loopState) =>
                          {
                              // i is the position within the window, so the absolute particle
                              // index is firstParticle + i while the constituents arrays use i
                              // itself.
                              var particle = _allParticles.Particles[firstParticle + i];

                              processedParticleStore.AddOrUpdate(particle.Id, true, (_, __) => true);

                              foreach (var liberationType in EnumExtensions.GetValues<LiberationReportType>())
                              {
                                  // Each liberation type gets its own inherited functor, which
                                  // ParticleConstituents receives together with the threshold, so
                                  // one particle yields a separate constituents object per type.
                                  var liberationFunctor = ParticleLiberationFunctorLookup[liberationType];
                                  var constituents = new ParticleConstituents(LockingThreshold, particle, liberationFunctor);
                                  var particleContribution = ComputeMineralProportionsInParticleRelativeToPopulation(constituents.Source, constituents.AllMineralsInParticle);
                                  // Contributions are summed, so the final histogram does not
                                  // depend on the order in which parallel iterations finish.
                                  StoreParticleContributionToLockingSummary(lockingSummary, liberationType, constituents, particleContribution);
                                  liberationParticles[liberationType][i] = constituents;
                              }
                          });

            // Order follows the concurrent dictionary's key enumeration, not the particle order in
            // the window.
            processedParticles = processedParticleStore.Keys.ToList();
            return new LockingReportSummary()
            {
                Summary = lockingSummary,
                LockingParticles = liberationParticles
            };
        }

        /// <summary>
        /// Only the Summary part is filtered here; the association details keep every mineral
        /// produced by the detail pass.
        /// </summary>
        private static Dictionary<LiberationReportType, ISecondaryLockingReportType> RemoveUnreportedMineralsFromSummary(LockingReportSummary summaryLockingReport, Dictionary<LiberationReportType, List<MineralLockingDetails>> detailedLockingReport)
        {
            var summaryReport = new Dictionary<LiberationReportType, ISecondaryLockingReportType>();
            foreach (var liberationType in EnumExtensions.GetValues<LiberationReportType>())
            {
                var lockingSummaryReport = summaryLockingReport.Summary[liberationType];
                var lockingDetailedReport = detailedLockingReport[liberationType];
                summaryReport[liberationType] = new SecondaryLockingReportType()
                {
                    Summary = RemoveEmptyResults(lockingSummaryReport),
                    LockingAssociationByMineral = StoreDetails(lockingDetailedReport)
                };
            }

            return summaryReport;
        }

        /// <summary>
        /// Keyed by target mineral; the detail pass emits one entry per mineral, so no key is
        /// overwritten in practice.
        /// </summary>
        private static IReadOnlyDictionary<SecondaryListEntryId, Dictionary<SecondaryListEntryId, LockingDetailEntry>> StoreDetails(List<MineralLockingDetails> details)
        {
            var lockingAssociationByETD = new Dictionary<SecondaryListEntryId, Dictionary<SecondaryListEntryId, LockingDetailEntry>>();
            foreach (var detail in details)
            {
                var id = detail.TargetMineralId;
                lockingAssociationByETD[id] = detail.AssociatedLocking;
            }

            return lockingAssociationByETD;
        }

        /// <summary>
        /// For each liberation type, builds a (mineral, category) to particles index from the
        /// stored constituents and feeds it with that type's histograms into the association
        /// calculation.
        /// </summary>
        private Dictionary<LiberationReportType, List<MineralLockingDetails>> ComputeParticleDetailReport(LockingReportSummary summaryLockingReport)
        {
            var liberationTypeToRangeLookup = new Dictionary<LiberationReportType, List<MineralLockingDetails>>();
            foreach (var lockingType in EnumExtensions.GetValues<LiberationReportType>())
            {
                var particleConstituentLookup = BuildCompositionalLookup(summaryLockingReport.LockingParticles[lockingType]);
                var lockingSummaryReport = summaryLockingReport.Summary[lockingType];
                List<MineralLockingDetails> results = ComputeDetailedLockingReport(lockingSummaryReport, particleConstituentLookup);
                liberationTypeToRangeLookup[lockingType] = results;
            }

            return liberationTypeToRangeLookup;
        }

        /// <summary>
        /// For each mineral and category, the histogram percentage is divided among co-occurring
        /// minerals in proportion to their weight. Example: mineral A holds 10% in category X, and
        /// the particles filed under (A, X) contain 3 g of B and 1 g of C, giving B 7.5% and C
        /// 2.5%.
        /// </summary>
        private List<MineralLockingDetails> ComputeDetailedLockingReport(Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>> lockingSummaryReport, Dictionary<Tuple<SecondaryListEntryId, LockingLiberationCategory>, List<ParticleConstituents>> particleConstituentLookup)
        {
            var results = new List<MineralLockingDetails>();
            foreach (var mineralId in lockingSummaryReport.Keys)
            {
                var entries = new Dictionary<SecondaryListEntryId, Dictionary<LockingLiberationCategory, Percentage>>();
                foreach (var segmentationType in EnumExtensions.GetValues<LockingLiberationCategory>())
                {
                    var targetWeightPercent = lockingSummaryReport[mineralId][segmentationType];
                    var associations = ComputeMineralWeightPercentAssociatedWith(mineralId, segmentationType, targetWeightPercent, particleConstituentLookup);
                    foreach (var association in associations)
                    {
                        var mineral = association.Key;
                        var percent = association.Value;
                        Dictionary<LockingLiberationCategory, Percentage> associationResults;
                        if (!entries.TryGetValue(mineral, out associationResults))
                        {
                            // Pre-filled with zeros so an associated mineral reports every
                            // category, even those where it never co-occurs with the target.
                            associationResults = CreateEmptyPopulatedLiberationDictionary();
                            entries[mineral] = associationResults;
                        }

                        associationResults[segmentationType] = percent;
                    }
                }

                var mineralData = new MineralLockingDetails() { TargetMineralId = mineralId, AssociatedLocking = new Dictionary<SecondaryListEntryId, LockingDetailEntry>() };
                foreach (var entry in entries)
                {
                    var id = entry.Key;
                    var data = _allParticles.GetName(id);
                    var lockingDetails = new LockingDetailEntry(id, entry.Value);
                    mineralData.AssociatedLocking[entry.Key] = lockingDetails;
                }

                results.Add(mineralData);
            }

            return results;
        }

        private static Dictionary<LockingLiberationCategory, Percentage> CreateEmptyPopulatedLiberationDictionary()
        {
            // One zero Percentage per LockingLiberationCategory value.
            return EnumExtensions.GetValues<LockingLiberationCategory>().ToDictionary( c => c, c => Percentage.Zero());
        }

        /// <summary>
        /// Each particle is filed under (mineral, the particle's locking status for the constituent
        /// type) for every constituent type. Tuple keys compare by value, so equal pairs share one
        /// list, and a particle may appear in several lists or repeatedly in one.
        /// </summary>
        private static Dictionary<Tuple<SecondaryListEntryId, LockingLiberationCategory>, List<ParticleConstituents>> BuildCompositionalLookup(IEnumerable<ParticleConstituents> particleCollection)
        {
            var compositionalLookup = new Dictionary<Tuple<SecondaryListEntryId, LockingLiberationCategory>, List<ParticleConstituents>>();
            foreach (var particle in particleCollection)
            {
                foreach (var segmentationType in EnumExtensions.GetValues<ParticleConstituents.ConstituentType>())
                {
                    CreateParticleDataStructures(compositionalLookup, particle, particle.GetLockingStatusByConstituentType(segmentationType), particle.ConstituentsByCategory[segmentationType]);
                }
            }

            return compositionalLookup;
        }

        private static void CreateParticleDataStructures(Dictionary<Tuple<SecondaryListEntryId, LockingLiberationCategory>, List<ParticleConstituents>> destination, ParticleConstituents particle, LockingLiberationCategory particleCategory, IEnumerable<SecondaryListEntryId> constituents)
        {
            foreach (var mineralId in constituents)
            {
                var secondaryKey = Tuple.Create(mineralId, particleCategory);
                List<ParticleConstituents> particles;
                if (!destination.TryGetValue(secondaryKey, out particles))
                {
                    // Creates the list on first use of a key, so only pairs that actually occur
                    // become keys.
                    destination[secondaryKey] = particles = new List<ParticleConstituents>();
                }

                particles.Add(particle);
            }
        }

        private static Dictionary<SecondaryListEntryId, Percentage> ComputeMineralWeightPercentAssociatedWith(SecondaryListEntryId mineralIdOfInterest, LockingLiberationCategory reportingClass, Percentage targetMineralWeightPercent, Dictionary<Tuple<SecondaryListEntryId, LockingLiberationCategory>, List<ParticleConstituents>> lockingParticles)
        {
            var mineralAssociationfWeightPercent = new Dictionary<SecondaryListEntryId, Percentage>();
            List<ParticleConstituents> liberatedParticlesContainingMineral;
            // No particle was filed under this mineral and category, so there is nothing to
            // associate and an empty result is returned.
            if (!lockingParticles.TryGetValue(Tuple.Create(mineralIdOfInterest, reportingClass), out liberatedParticlesContainingMineral))
            {
                return mineralAssociationfWeightPercent;
            }

            // With a zero target the shares are scaled by 100% instead, so they come out as plain
            // weight proportions rather than all zeros.
            if (targetMineralWeightPercent == Percentage.Zero())
            {
                targetMineralWeightPercent = Percentage.OneHundredPercent();
            }

            // Mineral Id of interest may appear more than once in the list, so we'll aggregate them together
            // into this collection
            var associatedMineralWeight = new Dictionary<SecondaryListEntryId, WeightGrams>();
            foreach (var container in liberatedParticlesContainingMineral)
            {
                foreach (var id in container.Source.MineralsWithinParticleIds)
                {
                    // The target itself is excluded so the shares describe only the other minerals
                    // in those particles.
                    if (id == mineralIdOfInterest)
                    {
                        continue;
                    }

                    var weight = container.Source.GetMineralWeightForReportingGroup(id);
                    associatedMineralWeight.AddToTotal(id, weight);
                }
            }

            // When the particles hold nothing besides the target, the dictionary is empty and the
            // loop below performs no division.
            var totalAssociatedWeight = associatedMineralWeight.Values.Sum();
            foreach (var association in associatedMineralWeight)
            {
                // Each mineral's fraction of the total associated weight is scaled by the target
                // percentage, so the shares sum to that percentage.
                Percentage associationContributionWeight = Percentage.Create(association.Value.Value / totalAssociatedWeight.Value) * targetMineralWeightPercent;
                mineralAssociationfWeightPercent[association.Key] = associationContributionWeight;
            }

            return mineralAssociationfWeightPercent;
        }

        private static void StoreParticleContributionToLockingSummary(Dictionary<LiberationReportType, Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>>> lockingSummary, LiberationReportType liberationType, ParticleConstituents particle, Dictionary<SecondaryListEntryId, Percentage> particleContribution)
        {
            foreach (var particleContributorAssociation in particleContribution)
            {
                var etdId = particleContributorAssociation.Key;
                var weightPercent = particleContributorAssociation.Value;
                // The category comes from the particle's status for this specific mineral, so
                // minerals in one particle can land in different categories.
                var status = particle.GetLockingStatusBySecondaryListId(etdId);

                // AddOrUpdate makes each per-key addition atomic across parallel iterations; the
                // first write replaces nothing because every key was seeded with zero.
                lockingSummary[liberationType][etdId].AddOrUpdate(status, weightPercent, (key, oldWeightPercent) => weightPercent + oldWeightPercent);
            }
        }

        /// <summary>
        /// Minerals whose categories sum to zero are omitted; the rest are copied from the
        /// concurrent histograms into plain dictionaries.
        /// </summary>
        private static Dictionary<SecondaryListEntryId, LockingDetailEntry> RemoveEmptyResults(IEnumerable<KeyValuePair<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>>> lockingResult)
        {
            var results = new Dictionary<SecondaryListEntryId, LockingDetailEntry>();

            foreach (var kvp in lockingResult)
            {
                var id = kvp.Key;
                IDictionary<LockingLiberationCategory, Percentage> data = kvp.Value;
                if (data.Values.Sum() == Percentage.Zero())
                {
                    continue;
                }

                var entry = new LockingDetailEntry(id, data.ToDictionary(x => x.Key, x => x.Value));
                results[id] = entry;
            }

            return results;
        }

        private static Dictionary<LiberationReportType, Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>>> CreateLockingSummary(IEnumerable<SecondaryListEntryId> secondaryListEntryIds)
        {
            Dictionary<LiberationReportType, Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>>> lockingSummary;
            lockingSummary = new Dictionary<LiberationReportType, Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>>>();
            foreach (var liberationType in EnumExtensions.GetValues<LiberationReportType>())
            {
                // Each liberation type gets an independent histogram set so area and perimeter
                // results never share entries.
                lockingSummary[liberationType] = CreateLockingHistogramsByType(secondaryListEntryIds);
            }

            return lockingSummary;
        }

        private static Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>> CreateLockingHistogramsByType(IEnumerable<SecondaryListEntryId> secondaryListEntryIds)
        {
            var lockingSummary = new Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>>();
            foreach (var id in secondaryListEntryIds)
            {
                // A repeated id would replace the earlier dictionary, leaving one histogram per
                // distinct id.
                lockingSummary[id] = new ConcurrentDictionary<LockingLiberationCategory, Percentage>();
                foreach (var category in EnumExtensions.GetValues<LockingLiberationCategory>())
                {
                    // Seeds each category with zero; on this fresh dictionary the update delegate
                    // does not run.
                    lockingSummary[id].AddOrUpdate(category, Percentage.Zero(), (a, b) => Percentage.Zero());
                }
            }

            return lockingSummary;
        }

        /// <summary>
        /// Carries the summary pass outputs into the detail pass: the histograms and the
        /// constituents per liberation type, indexed by window position.
        /// </summary>
        internal struct LockingReportSummary
        {
            public Dictionary<LiberationReportType, Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>>> Summary;
            public Dictionary<LiberationReportType, ParticleConstituents[]> LockingParticles { get; set; }
        }

        /// <summary>
        /// One target mineral with, per associated mineral, its share of the target's percentage in
        /// each locking category.
        /// </summary>
        internal struct MineralLockingDetails
        {
            public SecondaryListEntryId TargetMineralId;
            public Dictionary<SecondaryListEntryId, LockingDetailEntry> AssociatedLocking;
        }
    }
}
