/*
 * Builds two default rule sets in code, Mudrock and Carbonates, out of end members, lithologies
 * and constraints, while its Up step changes nothing in the database. Each builder creates its end
 * members once and passes the same instances into every constraint and into the rule set, so a
 * change to one end member's mineral ids reaches every lithology that uses it. Every lithology
 * gets exactly one region. Each builder marks its result as a default rule set with a freshly
 * generated id, so each call returns a different Id.
 */
namespace Welteren.Configuration.Model.Migrations
{
    using System;
    using System.Linq;

    using FluentMigrator;

    /// <summary>
    /// This version number places the migration after InitialMigration and before
    /// ReplaceDefaultRuleSetsToRemoveRedundantConstraints in FluentMigrator's ascending order.
    /// </summary>
    [Migration(201407301337)]
    public class InsertDefaults : Migration
    {
        /// <summary>
        /// Up is empty, so applying this version leaves the TernaryRuleSet table as it was; the
        /// default rows are inserted by the later migrations.
        /// </summary>
        public override void Up()
        {
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the Mudrock rule set from quartzFeldsparMineral, claysMineral and
        /// carbonateMineral, which are passed to the rule set as end members 1, 3 and 2
        /// respectively.
        /// </summary>
        private static TernaryRuleSet OrganicMudstoneRuleset()
        {
            // Mineral ids are key=value strings. This end member lists three groups, while the
            // next two list one id each, one keyed by Group and one by Class.
            var quartzFeldsparMineral = new TernaryEndMember { Name = "WQFM", MineralIds = new[] { "Group=Quartz", "Group=Feldspars", "Group=Micas" } };
            var claysMineral = new TernaryEndMember { Name = "WCLA", MineralIds = new[] { "Group=Clay minerals" } };
            var carbonateMineral = new TernaryEndMember { Name = "WCAR", MineralIds = new[] { "Class=Carbonates" } };

            // Each lithology is one region of CompositionConstraints over the three end members. A
            // member with both a flag-set and a flag-cleared constraint gets two thresholds:
            // Silica-rich Argillaceous Mudstone, for example, has clays at 0.5 with greaterThan
            // true and at 0.8 with greaterThan false. A member with one constraint gets one
            // threshold, such as carbonates at 0.1 false in the same lithology. The three
            // Dominated lithotypes use one constraint per member, 0.8 with the flag set for the
            // dominant member and 0.2 with it cleared for the other two.
            var mineralRules = new[]
            {
                new Lithology("Clay Dominated Lithotype", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.8, true), new CompositionConstraint(carbonateMineral, 0.2, false), new CompositionConstraint(quartzFeldsparMineral, 0.2, false) }) }),
                new Lithology("Silica-rich Argillaceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.5, true), new CompositionConstraint(claysMineral, 0.8, false), new CompositionConstraint(carbonateMineral, 0.1, false), new CompositionConstraint(quartzFeldsparMineral, 0.1, true), new CompositionConstraint(quartzFeldsparMineral, 0.5, false) }) }),
                new Lithology("Mixed Argillaceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.5, true), new CompositionConstraint(claysMineral, 0.8, false), new CompositionConstraint(carbonateMineral, 0.1, true), new CompositionConstraint(carbonateMineral, 0.4, false), new CompositionConstraint(quartzFeldsparMineral, 0.1, true), new CompositionConstraint(quartzFeldsparMineral, 0.4, false) }) }),
                new Lithology("Carbonate-rich Argillaceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.5, true), new CompositionConstraint(claysMineral, 0.8, false), new CompositionConstraint(carbonateMineral, 0.1, true), new CompositionConstraint(carbonateMineral, 0.5, false), new CompositionConstraint(quartzFeldsparMineral, 0.1, false) }) }),
                new Lithology("Argillaceous/Siliceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.3, true), new CompositionConstraint(claysMineral, 0.5, false), new CompositionConstraint(carbonateMineral, 0.2, false), new CompositionConstraint(quartzFeldsparMineral, 0.3, true), new CompositionConstraint(quartzFeldsparMineral, 0.5, false) }) }),
                new Lithology("Mixed Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.2, true), new CompositionConstraint(claysMineral, 0.5, false), new CompositionConstraint(carbonateMineral, 0.2, true), new CompositionConstraint(carbonateMineral, 0.5, false), new CompositionConstraint(quartzFeldsparMineral, 0.2, true), new CompositionConstraint(quartzFeldsparMineral, 0.5, false) }) }),
                new Lithology("Argillaceous/Carbonate Mudstone \"Marl\"", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.3, true), new CompositionConstraint(claysMineral, 0.5, false), new CompositionConstraint(carbonateMineral, 0.3, true), new CompositionConstraint(carbonateMineral, 0.5, false), new CompositionConstraint(quartzFeldsparMineral, 0.2, false) }) }),
                new Lithology("Clay-rich Siliceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.1, true), new CompositionConstraint(claysMineral, 0.5, false), new CompositionConstraint(carbonateMineral, 0.1, false), new CompositionConstraint(quartzFeldsparMineral, 0.5, true), new CompositionConstraint(quartzFeldsparMineral, 0.8, false) }) }),
                new Lithology("Mixed Siliceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.1, true), new CompositionConstraint(claysMineral, 0.4, false), new CompositionConstraint(carbonateMineral, 0.1, true), new CompositionConstraint(carbonateMineral, 0.4, false), new CompositionConstraint(quartzFeldsparMineral, 0.5, true), new CompositionConstraint(quartzFeldsparMineral, 0.8, false) }) }),
                new Lithology("Carbonate/Siliceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.2, false), new CompositionConstraint(carbonateMineral, 0.3, true), new CompositionConstraint(carbonateMineral, 0.5, false), new CompositionConstraint(quartzFeldsparMineral, 0.3, true), new CompositionConstraint(quartzFeldsparMineral, 0.5, false) }) }),
                new Lithology("Mixed Carbonate Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.1, true), new CompositionConstraint(claysMineral, 0.4, false), new CompositionConstraint(carbonateMineral, 0.5, true), new CompositionConstraint(carbonateMineral, 0.8, false), new CompositionConstraint(quartzFeldsparMineral, 0.1, true), new CompositionConstraint(quartzFeldsparMineral, 0.4, false) }) }),
                new Lithology("Clay-rich Carbonate Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.1, true), new CompositionConstraint(claysMineral, 0.5, false), new CompositionConstraint(carbonateMineral, 0.5, true), new CompositionConstraint(carbonateMineral, 0.8, false), new CompositionConstraint(quartzFeldsparMineral, 0.1, false) }) }),
                new Lithology("Silica Dominated Lithotype", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.2, false), new CompositionConstraint(carbonateMineral, 0.2, false), new CompositionConstraint(quartzFeldsparMineral, 0.8, true) }) }),
                new Lithology("Carbonate-rich Siliceous Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.1, false), new CompositionConstraint(carbonateMineral, 0.1, true), new CompositionConstraint(carbonateMineral, 0.5, false), new CompositionConstraint(quartzFeldsparMineral, 0.5, true), new CompositionConstraint(quartzFeldsparMineral, 0.8, false) }) }),
                new Lithology("Silica-rich Carbonate Mudstone", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.1, false), new CompositionConstraint(carbonateMineral, 0.5, true), new CompositionConstraint(carbonateMineral, 0.8, false), new CompositionConstraint(quartzFeldsparMineral, 0.1, true), new CompositionConstraint(quartzFeldsparMineral, 0.5, false) }) }),
                new Lithology("Carbonate Dominated Lithotype", new[] { new LithologyRegion(new[] { new CompositionConstraint(claysMineral, 0.2, false), new CompositionConstraint(carbonateMineral, 0.8, true), new CompositionConstraint(quartzFeldsparMineral, 0.2, false) }) }),
            };

            // The sixteen lithologies are copied into a list. The four whose names begin with
            // Mixed carry two thresholds for every member, nine carry two thresholds for two
            // members and one for the third, and the three Dominated ones carry one threshold per
            // member.
            return new TernaryRuleSet(Guid.NewGuid(), "Mudrock", quartzFeldsparMineral, carbonateMineral, claysMineral, true, mineralRules.ToList());            
        }

        /// <summary>
        /// Builds the Carbonates rule set, passing calciteAndArgoniteMineral,
        /// dolomiteAndAnkeriteMineral and nonCarbonateComponentsMineral as end members 1, 2 and 3.
        /// Regions that mix CompositionConstraint and RatioConstraint need explicit
        /// TernaryConstraint[] arrays, because C# infers no common element type for those two
        /// classes. The Non-carbonate Rock region holds only composition constraints, so its plain
        /// array is accepted through IEnumerable covariance.
        /// </summary>
        private static TernaryRuleSet CarbonatesRuleset()
        {
            // Lists eleven Group ids, while the two carbonate end members below list two
            // MineralName ids each.
            var nonCarbonateComponentsMineral = new TernaryEndMember { Name = "Non-carbonate Components", MineralIds = new[] { "Group=Quartz", "Group=Feldspars", "Group=Micas", "Group=Talc", "Group=Clay minerals", "Group=Apatites", "Group=Barite", "Group=Gypsum/Anhydrite", "Group=Chlorides", "Group=Fluorides", "Group=Fe oxyhydroxides" } };
            var calciteAndArgoniteMineral = new TernaryEndMember { Name = "Calcite & Argonite", MineralIds = new[] { "MineralName=Calcite/Aragonite", "MineralName=Rhodochrosite" } };
            var dolomiteAndAnkeriteMineral = new TernaryEndMember { Name = "Dolomite", MineralIds = new[] { "MineralName=Dolomite", "MineralName=Ankerite" } };

            // The non-carbonate member's composition thresholds split the nine lithologies into
            // three bands: 0.5 set alone for Non-carbonate Rock, 0.1 set plus 0.5 cleared for the
            // four Impure ones, and 0.1 cleared for the four without that prefix. Within each band
            // of four, a RatioConstraint from calcite to dolomite splits the lithologies at 0.1,
            // 0.5 and 0.9. For example, Impure Limestone and Limestone carry only 0.1 cleared, the
            // Dolomitic ones carry 0.1 set plus 0.5 cleared, and the Dolostone ones carry only 0.9
            // set. Non-carbonate Rock has no ratio constraint.
            var mineralRules = new[]
            {
                new Lithology("Non-carbonate Rock", new[] { new LithologyRegion(new[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.5, true) }) }),
                new Lithology("Impure Limestone", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, true), new CompositionConstraint(nonCarbonateComponentsMineral, 0.5, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.1, false) }) }),
                new Lithology("Impure Dolomitic Limestone", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, true), new CompositionConstraint(nonCarbonateComponentsMineral, 0.5, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.1, true), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.5, false) }) }),
                new Lithology("Impure Calcareous Dolomite", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, true), new CompositionConstraint(nonCarbonateComponentsMineral, 0.5, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.5, true), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.9, false) }) }),
                new Lithology("Impure Dolostone", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, true), new CompositionConstraint(nonCarbonateComponentsMineral, 0.5, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.9, true) }) }),
                new Lithology("Limestone", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.1, false) }) }),
                new Lithology("Dolomitic Limestone", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.1, true), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.5, false) }) }),
                new Lithology("Calcareous Dolostone", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.5, true), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.9, false) }) }),
                new Lithology("Dolostone", new[] { new LithologyRegion(new TernaryConstraint[] { new CompositionConstraint(nonCarbonateComponentsMineral, 0.1, false), new RatioConstraint(calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, 0.9, true) }) }),
            };

            // The nine lithologies are copied into the rule set's list.
            return new TernaryRuleSet(Guid.NewGuid(), "Carbonates", calciteAndArgoniteMineral, dolomiteAndAnkeriteMineral, nonCarbonateComponentsMineral, true, mineralRules.ToList());
        }
    }
}
