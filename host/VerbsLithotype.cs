/*
 * Three verbs work on the configuration and data databases, and each first switches Entity
 * Framework to SQLite. lithotype-store parses a ternary rule set from a JSON file and stores it
 * under its own id. It commits the store, then reads the rule set back through a second context
 * and prints it as readable constraints. lithotype-delete removes a rule set by id and lists the
 * names of the ones left. lithotype-modal picks a sample's latest classification, lithotypes it
 * with a named rule set and prints each lithology's minerals, the largest share first.
 */
using System;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Welteren.Configuration.Model;
using Welteren.LithotypeModel.Queries;
using Welteren.LithotypeModel.Rules;

namespace Host
{
    /// <summary>
    /// Custom lithotype rule sets (part 002: the configuration database keeps each rule set as its JSON) and a
    /// sample's modal mineralogy by lithology (part 032), on the databases the database verbs make (db-bulk).
    /// </summary>
    public static class VerbsLithotype
    {
        [Verb("lithotype-store", "CONFIG RULESET.json  save a custom ternary rule set (its JSON as the configuration database keeps it: end members, lithologies, regions, constraints) under its id in CONFIG, then read it back by its id and print it")]
        static int LithotypeStore(string[] args)
        {
            // Called before any context is opened, so both contexts below are created on SQLite.
            VerbsDatabase.UseSQLite();
            // The rule set as the configuration database reads its rows.
            var ruleSet = new TernaryRuleSetAggregateRoot { SerializedValue = System.IO.File.ReadAllText(args[1]) }.Value;
            using (var config = VerbsDatabase.ConfigurationContext(args[0]))
            {
                try
                {
                    // The rule set is keyed by the id inside its own JSON, so storing the same
                    // file twice takes the catch path and exits with 1.
                    config.RuleSets.Store(ruleSet.Id, ruleSet);
                }
                catch (Exception e)
                {
                    // The repository refuses a second rule set under a stored id.
                    Console.WriteLine($"not stored: {e.Message}");
                    return 1;
                }

                // Only reached after a successful Store; on the failure path the context is
                // disposed without saving, so nothing is committed.
                config.SaveChanges();
            }

            // A second context, opened after SaveChanges, so the printout shows what Get returns
            // from the committed database.
            using (var config = VerbsDatabase.ConfigurationContext(args[0]))
            {
                var stored = config.RuleSets.Get(ruleSet.Id);
                var members = new[] { stored.EndMember1, stored.EndMember2, stored.EndMember3 };
                // Prints, for example, "rule set Granite (<id>, default): Quartz [1 2], …",
                // listing each end member with its mineral ids separated by spaces.
                Console.WriteLine($"rule set {stored.Name} ({stored.Id}{(stored.IsDefaultRuleSet ? ", default" : "")}): {string.Join(", ", members.Select(m => $"{m.Name} [{string.Join(" ", m.MineralIds)}]"))}");
                foreach (var lithology in stored.Lithologies)
                {
                    // A lithology holds if any of its regions holds, and a region holds only if
                    // all its constraints hold: two regions of two constraints print as "a and b
                    // or c and d".
                    Console.WriteLine($"  {lithology.Name}: {string.Join(" or ", lithology.Regions.Select(r => string.Join(" and ", r.Constraints.Select(Describe))))}");
                }
            }

            return 0;
        }

        private static string Describe(TernaryConstraint constraint)
        {
            // Invariant culture keeps the decimal point whatever the machine locale: GreaterThan
            // true with Value 0.25 gives ">= 0.25".
            var bound = string.Format(CultureInfo.InvariantCulture, "{0} {1}", constraint.GreaterThan ? ">=" : "<=", constraint.Value);
            // A ratio constraint prints as To/(From+To) with the bound; any other constraint is
            // cast to CompositionConstraint and prints as its single end member with the bound.
            var ratio = constraint as Welteren.Configuration.Model.RatioConstraint;
            return ratio != null
                ? $"{ratio.ToEndMember.Name}/({ratio.FromEndMember.Name}+{ratio.ToEndMember.Name}) {bound}"
                : $"{((Welteren.Configuration.Model.CompositionConstraint)constraint).EndMember.Name} {bound}";
        }

        [Verb("lithotype-delete", "CONFIG ID  delete the rule set ID from CONFIG and print the rule sets left")]
        static int LithotypeDelete(string[] args)
        {
            VerbsDatabase.UseSQLite();
            using (var config = VerbsDatabase.ConfigurationContext(args[0]))
            {
                // Guid.Parse throws on an ID that is not a GUID, before anything is deleted.
                config.RuleSets.Delete(Guid.Parse(args[1]));
                config.SaveChanges();
            }

            using (var config = VerbsDatabase.ConfigurationContext(args[0]))
            {
                // Reads through a fresh context after the save, and sorts the names ordinally so
                // the output does not depend on culture.
                Console.WriteLine($"rule sets: {string.Join(", ", config.RuleSets.GetAll().Select(r => r.Name).OrderBy(n => n, StringComparer.Ordinal))}");
            }

            return 0;
        }

        [Verb("lithotype-modal", "CONFIG DATA SAMPLE RULESET  the latest classification of the sample named SAMPLE in DATA, its particles lithotyped by the rule set RULESET of CONFIG; print the modal mineralogy of each lithology")]
        static int LithotypeModal(string[] args)
        {
            VerbsDatabase.UseSQLite();
            using (var config = VerbsDatabase.ConfigurationContext(args[0]))
            using (var data = VerbsDatabase.DataContext(args[1]))
            {
                // The database's minerals are loaded into memory and given to the configuration's
                // rule sets; the result is indexed below by the RULESET argument.
                var ruleSets = new SupportedRuleSets(config).GetAllRuleSets(data.Minerals.ToList());
                // Only the most recent classification of the named sample is used; when there is
                // none, the verb reports it and exits with 1.
                var sample = data.Classifications.GetLatestClassification(args[2]);
                if (sample == null)
                {
                    Console.WriteLine($"no sample {args[2]}");
                    return 1;
                }

                Console.WriteLine($"sample {sample.Name} of {sample.CreationDate.ToString("s", CultureInfo.InvariantCulture)}: {sample.Particles.Count} particles");
                // Each item is (lithology, mineral, fraction); grouping on Item1 gives one printed
                // line per lithology.
                foreach (var lithology in sample.LithologyModalMineralogy(ruleSets[args[3]]).GroupBy(m => m.Item1))
                {
                    // Minerals are sorted by fraction, largest first, with ties sorted ordinally
                    // by name; the fraction is scaled to a percent with at most one decimal, so
                    // 0.1234 prints as "12.3%".
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", lithology.Key.Name,
                        string.Join(", ", lithology.OrderByDescending(m => m.Item3).ThenBy(m => m.Item2.MineralName, StringComparer.Ordinal).Select(m => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.#}%", m.Item2.MineralName, m.Item3 * 100)))));
                }
            }

            return 0;
        }
    }
}
