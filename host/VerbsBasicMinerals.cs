using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Host
{
    /// <summary>
    /// The host side of the mineral reference data: the minerals, their solid solutions and compositional ranges are
    /// read from a JSON file (as the host application reads them from the mineral reference database) and handed to
    /// the project's MineralDatabase.
    /// </summary>
    public static class MineralReferenceFile
    {
        public sealed class Loaded
        {
            public MineralDatabase Database;
            public Dictionary<string, MineralDatabaseVariation> VariationsByName;
        }

#pragma warning disable 612, 618 // the entities are built here the way the database loads them (obsolete setters)
        public static Loaded Load(string file)
        {
            var json = JObject.Parse(File.ReadAllText(file));
            var parser = new ChemicalFormulaParser();
            var minerals = new Dictionary<string, Mineral>();
            var variations = new Dictionary<string, MineralDatabaseVariation>();
            var sequence = 0;
            foreach (var m in json["minerals"])
            {
                var name = (string)m["name"];
                var mineral = new Mineral { Guid = GuidUtility.Create(GuidUtility.CreateSolidSolutionGuid("mineral"), name) };
                minerals[name] = mineral;
                var colour = ((string)m["colour"]).FromHexString();
                var properties = new Dictionary<string, CustomMineralProperty>
                {
                    { "Density", new CustomNumericMineralProperty("Density", (double)m["density"], "g/cm3") }
                };
                var assay = parser.ParseWeightPercentage((string)m["formula"]);
                var entry = new MineralDatabaseEntry(mineral.Id, sequence++, (string)m["class"], (string)m["group"], name, name,
                    colour, colour, colour, colour, properties, assay, null, false, false);
                variations[name] = new MineralDatabaseVariation(new MineralVariationIdStandard(name, mineral.Guid), name, entry);
            }

            var solidSolutions = new List<ISolidSolution>();
            var definitions = new List<SolidSolutionCompositionalRangeDefinition>();
            var group = new GroupingLevel { Name = "Group" };
            foreach (var s in json["solidSolutions"])
            {
                var name = (string)s["name"];
                var solidSolution = new SolidSolution(name, new Category(name, null, group)) { Guid = GuidUtility.CreateSolidSolutionGuid(name) };
                solidSolution.ListEndMembers = s["endMembers"].Select(e => minerals[(string)e]).ToList();
                solidSolutions.Add(solidSolution);

                var ranges = new List<CompositionalRange> { CompositionalRange.CreateFullRange(name, ((string)s["colour"]).FromHexString()) };
                foreach (var r in s["ranges"] ?? new JArray())
                {
                    var points = r["points"].Select(p => new PointF((float)p[0], (float)p[1])).ToList();
                    var range = CompositionalRange.CreateRangeWithPoints((string)r["name"], ((string)r["colour"]).FromHexString(), points);
                    range.Enabled = true;
                    ranges.Add(range);
                }
                var definition = new SolidSolutionCompositionalRangeDefinition(solidSolution, ranges)
                {
                    VertexStore = Newtonsoft.Json.JsonConvert.SerializeObject(
                        // Two vertices are stored in reverse order (the definition reverses them on reading).
                        (s["endMembers"].Count() == 2 ? s["endMembers"].Reverse() : s["endMembers"]).Select(e => minerals[(string)e].Guid).ToList())
                };
                foreach (var range in ranges)
                    range.SetSolidCompositionalRangeForTests(definition);
                definitions.Add(definition);
            }

            var database = new MineralDatabase(solidSolutions, definitions, variations.Values.ToList(), new Dictionary<string, double>(),
                ((string)json["unclassifiedColour"]).FromHexString(), (double)json["unclassifiedDensity"], MineralId.Unclassified,
                new SolidSolutionCompositionalRangeDefinition(), RecipeId.EmptyRecipeId, new List<CompositionalRangeAssay>(), new List<SumSpectrumMetadata>());
            return new Loaded { Database = database, VariationsByName = variations };
        }
#pragma warning restore 612, 618
    }

    public static class VerbsBasicMinerals
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        [Verb("minerals", "MINERALS.json [NAME...] : the mineral database: minerals, hierarchy, colours, densities, assays and compositional ranges")]
        static int Minerals(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: minerals MINERALS.json [NAME...]"); return 2; }
            var loaded = MineralReferenceFile.Load(args[0]);
            var db = loaded.Database;
            var names = args.Length > 1 ? args.Skip(1) : loaded.VariationsByName.Keys;
            foreach (var name in names)
            {
                var entry = db.GetMineralEntry(loaded.VariationsByName[name].Id);
                Console.WriteLine($"{name}: class {entry.Class}, group {entry.Group}, colour {ColorTranslator.ToHtml(entry.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Mineral))}, density {entry.Density.ToString(Inv)}");
                Console.WriteLine("  assay " + string.Join(", ", entry.ElementalAssay.OrderBy(a => a.Key.AtomicNumber).Select(a => string.Format(Inv, "{0} {1:0.00}%", a.Key.Symbol, a.Value))));
                Console.WriteLine("  in solid solution(s) " + string.Join(", ", db.GetSolidSolutionsForEndMember(entry.Id).Select(s => s.NameTypeSafe.ToString())));
            }
            Console.WriteLine("compositional ranges:");
            foreach (var range in db.CompositionalRangesById.Values.OrderBy(r => r.Sequence))
                Console.WriteLine(string.Format(Inv, "  {0,-28} class {1,-10} type {2,-18} colour {3} density {4:0.###}",
                    range.Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange],
                    range.Name[MineralDatabaseHierarchy.ReportingLevel.Class], range.Name[MineralDatabaseHierarchy.ReportingLevel.Type],
                    ColorTranslator.ToHtml(range.Colour[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange]), range.Density));
            return 0;
        }
    }
}
