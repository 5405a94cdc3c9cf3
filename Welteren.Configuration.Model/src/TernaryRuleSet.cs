/*
 * The value stored per row: a named rule set with three end members and the lithologies defined
 * against them.
 */
namespace Welteren.Configuration.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class TernaryRuleSet
    {
        /// <summary>
        /// Leaves every property unset, including Lithologies, for deserialization to fill through
        /// the public setters.
        /// </summary>
        public TernaryRuleSet()
        {
        }

        public TernaryRuleSet(Guid id, string name, TernaryEndMember endMember1, TernaryEndMember endMember2, TernaryEndMember endMember3, bool isDefaultRuleSet, IEnumerable<Lithology> lithologies)
        {
            Id = id;
            Name = name;
            EndMember1 = endMember1;
            EndMember2 = endMember2;
            EndMember3 = endMember3;
            IsDefaultRuleSet = isDefaultRuleSet;
            // The lithologies are copied, so later changes to the caller's sequence do not affect
            // the rule set.
            Lithologies = lithologies.ToList();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public TernaryEndMember EndMember1 { get; set; }

        public TernaryEndMember EndMember2 { get; set; }

        public TernaryEndMember EndMember3 { get; set; }
        
        public bool IsDefaultRuleSet { get; set; }

        public ICollection<Lithology> Lithologies { get; set; }
    }
}
