/*
 * Concrete entity for rule sets, mapped to the TernaryRuleSet table; its public parameterless
 * constructor satisfies the repository's new() constraint.
 */
namespace Welteren.Configuration.Model
{
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("TernaryRuleSet")]
    public class TernaryRuleSetAggregateRoot : AggregateRoot<TernaryRuleSet>
    {
        public TernaryRuleSetAggregateRoot()
        {                
        }
    }
}
