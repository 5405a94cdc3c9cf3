/*
 * A contract that builds ternary rule sets, keyed by string, from the given minerals.
 */
using System.Collections.Generic;

namespace Welteren.LithotypeModel.Rules
{
    public interface ISupportedRuleSets
    {
        IDictionary<string, TernaryRuleSet> GetAllRuleSets(IEnumerable<Mineral> minerals);
    }
}
