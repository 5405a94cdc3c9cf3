/*
 * Entity Framework context over the TernaryRuleSet table, which the rest of the model reaches
 * through a rule-set repository.
 */
namespace Welteren.Configuration.Model
{
    using System.Data.Common;
    using System.Data.Entity;

    public class ConfigurationDbContext : DbContext, IConfigurationDbContext
    {
        public IAggregateRootRepository<TernaryRuleSet> RuleSets
        {
            // A new repository is built on each access; it holds only the set, so every instance
            // shares this context's tracking.
            get
            {
                return new AggregateRootRepository<TernaryRuleSetAggregateRoot, TernaryRuleSet>(RuleSetTable);
            }
        }

        public DbSet<TernaryRuleSetAggregateRoot> RuleSetTable { get; set; }

        /// <summary>
        /// If contextOwnsConnection is true, disposing the context also disposes the connection.
        /// </summary>
        public static ConfigurationDbContext Factory(DbConnection connection, bool contextOwnsConnection)
        {
            return new ConfigurationDbContext(connection, contextOwnsConnection);
        }

        public ConfigurationDbContext(DbConnection connection, bool contextOwnsConnection)
            : base(connection, contextOwnsConnection)
        {            
        }

        /// <summary>
        /// Registers every entity configuration class found in this assembly.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations
                .AddFromAssembly(GetType().Assembly);
        }
    }
}
