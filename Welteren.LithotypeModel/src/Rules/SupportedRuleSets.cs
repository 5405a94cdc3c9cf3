/*
 * Builds ternary rule sets from the stored configuration, bound to a concrete mineral list. Each
 * stored end member names minerals through hierarchy ids such as "Group=…", which are resolved
 * against the supplied minerals. A rule set is kept only if all three of its end members resolve.
 * Its lithologies become rules, each a list of intervals whose composition and ratio constraints
 * refer to those end members by name. The result is keyed by the stored rule set name.
 */
using System.Collections.Generic;
using System.Linq;
using MoreLinq;
using Welteren.Configuration.Model;

namespace Welteren.LithotypeModel.Rules
{
    public class SupportedRuleSets : ISupportedRuleSets
    {
        private readonly IConfigurationDbContext _configContext;

        public SupportedRuleSets(IConfigurationDbContext configDbContext)
        {
            _configContext = configDbContext;
        }

        public IDictionary<string, TernaryRuleSet> GetAllRuleSets(IEnumerable<Mineral> minerals)
        {
            var rules = _configContext.RuleSets.GetAll();
            return GetTernaryRuleSets(minerals, rules);
        }

        private Dictionary<string, TernaryRuleSet> GetTernaryRuleSets(IEnumerable<Mineral> minerals, IEnumerable<Configuration.Model.TernaryRuleSet> storedData)
        {
            var ruleSets = new Dictionary<string, TernaryRuleSet>();

            // Materialized once, because CreateEndMember enumerates the minerals three times per
            // stored rule set.
            minerals = minerals.ToList();
            foreach (var storedRuleSet in storedData)
            {
                var endMember1 = CreateEndMember(storedRuleSet.EndMember1, minerals);
                var endMember2 = CreateEndMember(storedRuleSet.EndMember2, minerals);
                var endMember3 = CreateEndMember(storedRuleSet.EndMember3, minerals);

                // Rule sets with any unresolvable end member are dropped without error.
                if (endMember1 != null && endMember2 != null && endMember3 != null)
                {
                    var ruleSet = GetActualRuleSet(storedRuleSet, endMember1, endMember2, endMember3);
                    // A second stored rule set with the same name makes Add throw.
                    ruleSets.Add(storedRuleSet.Name, ruleSet);
                }
            }
            return ruleSets;
        }

        private TernaryRuleSet GetActualRuleSet(Configuration.Model.TernaryRuleSet storedRuleSet, TernaryEndMember endMember1, TernaryEndMember endMember2, TernaryEndMember endMember3)
        {
            // Every rule in the set shares the same three end-member instances, which constraints
            // later look up by reference in the composition dictionary.
            var rules = storedRuleSet.Lithologies.Select(storedRule => CreateRule(storedRule, new[] {endMember1, endMember2, endMember3})).ToList();

            return new TernaryRuleSet(endMember1, endMember2, endMember3, rules, 0.5);
        }

        private TernaryEndMember CreateEndMember(Configuration.Model.TernaryEndMember storedEndMember, IEnumerable<Mineral> minerals)
        {
            // Indexes each mineral under four keys, one per hierarchy level. A mineral with Group
            // "X" can then be found by "Group=X", and so can every other mineral in that group.
            var availableMinerals = minerals.SelectMany(m => MineralHierarchyIds(m).Select(mhid => new {mhid, Mineral = m}))
                .ToLookup(x => x.mhid, x => x.Mineral);

            // Stored ids must use the same "Level=value" form that MineralHierarchyIds produces.
            var requestedMinerals = storedEndMember.MineralIds.Select(m => new {m, Minerals = availableMinerals[m]}).ToList();

            // If even one requested id matches no mineral, the whole end member is unresolvable.
            if (requestedMinerals.Any(m => !m.Minerals.Any()))
                return null;

            // Removes duplicates when several ids reach the same mineral, for example both its
            // class and its group.
            var correspondingMinerals = MoreLinq.MoreEnumerable.ToHashSet(requestedMinerals.SelectMany(m => m.Minerals));

            return new TernaryEndMember(storedEndMember.Name, correspondingMinerals);
        }

        private IEnumerable<string> MineralHierarchyIds(Mineral min)
        {
            yield return "Class=" + min.Class;
            yield return "Group=" + min.Group;
            yield return "MineralName=" + min.MineralName;
            yield return "MineralVariety=" + min.MineralVariety;
        }

        private TernaryRule CreateRule(Configuration.Model.Lithology storedRule, IEnumerable<TernaryEndMember> endMembers)
        {
            var intervals = storedRule.Regions.Select(storedInterval => CreateInterval(storedInterval, endMembers)).ToList();

            return new TernaryRule(storedRule.Name, intervals);
        }

        private TernaryInterval CreateInterval(Configuration.Model.LithologyRegion storedInterval, IEnumerable<TernaryEndMember> endMembers)
        {
            // Materialized because it is searched once per constraint below.
            endMembers = endMembers.ToList();

            // Composition constraints are added first and ratio constraints after them. End
            // members are matched by name, and FirstOrDefault yields null when no name matches.
            var constraints = storedInterval.Constraints.Where(r => r is Configuration.Model.CompositionConstraint).Cast<Configuration.Model.CompositionConstraint>()
                .Select(r => new {r, endMember = endMembers.FirstOrDefault(em => em.Name == r.EndMember.Name)}).Select(c => CreateCompisitionRange(c.r, c.endMember)).ToList<Constraint>();

            constraints.AddRange(storedInterval.Constraints.Where(r => r is Configuration.Model.RatioConstraint).Cast<Configuration.Model.RatioConstraint>()
                .Select(r => new {r, fromMember = endMembers.FirstOrDefault(em => em.Name == r.FromEndMember.Name)})
                .Select(c => new {c, toMember = endMembers.FirstOrDefault(em => em.Name == c.r.ToEndMember.Name)})
                .Select(c => CreateRatioRange(c.c.r, c.c.fromMember, c.toMember)));

            return new TernaryInterval(constraints.ToArray());
        }

        private CompositionConstraint CreateCompisitionRange(Configuration.Model.CompositionConstraint storedConstraint, TernaryEndMember endMember)
        {
            return new CompositionConstraint(endMember, storedConstraint.Value, storedConstraint.GreaterThan);
        }

        private RatioConstraint CreateRatioRange(Configuration.Model.RatioConstraint storedConstraint, TernaryEndMember fromMember, TernaryEndMember toMember)
        {
            return new RatioConstraint(fromMember, toMember, storedConstraint.Value, storedConstraint.GreaterThan);
        }
    }
}
