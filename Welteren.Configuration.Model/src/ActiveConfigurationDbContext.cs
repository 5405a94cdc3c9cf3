/*
 * Exposes the rule-set repository of whichever configuration context the locator holds at the
 * moment of access, so callers can keep one object while the underlying context changes.
 */
namespace Welteren.Configuration.Model
{
    using Rendario.Applications.WelterenMineral.Utils.Bootstrap;

    public class ActiveConfigurationDbContext : IConfigurationDbContext
    {
        private readonly ThreadStaticServiceLocator<IConfigurationDbContext> _dbContextLocator;

        public ActiveConfigurationDbContext(ThreadStaticServiceLocator<IConfigurationDbContext> dbContextLocator)
        {
            _dbContextLocator = dbContextLocator;
        }

        public IAggregateRootRepository<TernaryRuleSet> RuleSets
        {
            // Current is looked up on every read and never cached.
            get { return _dbContextLocator.Current.RuleSets; }
        }
    }
}
