/*
 * Result of lithotyping one particle: the rule it matched, plus the renormalized proportion of
 * each of the rule set's three end members.
 */
using Welteren.LithotypeModel.Rules;

namespace Welteren.LithotypeModel
{
    public class ParticleLithology
    {
        public TernaryRule Rule { get; set; }

        public TernaryVariableProportion EndMemberProportion1 { get; set; }
        public TernaryVariableProportion EndMemberProportion2 { get; set; }
        public TernaryVariableProportion EndMemberProportion3 { get; set; }
    }

    public class TernaryVariableProportion
    {
        public Welteren.LithotypeModel.Rules.TernaryEndMember EndMember { get; set; }
        public double Proportion { get; set; }
    }
}
