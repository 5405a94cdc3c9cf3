/*
 * Contract shared by the real context and the locator-backed forwarding one.
 */
namespace Welteren.Configuration.Model
{
    public interface IConfigurationDbContext
    {
        IAggregateRootRepository<TernaryRuleSet> RuleSets { get; }
    }
}
