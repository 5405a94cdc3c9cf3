/*
 * Builds a mineral database from a JSON reference file and runs command-line verbs that print it
 * or use it. MineralReferenceFile.Load first creates one mineral entry and variation for each
 * element of "minerals". It then creates one solid solution, its compositional ranges, range
 * assays and range definition for each element of "solidSolutions", and passes everything to the
 * MineralDatabase constructor. Each verb in VerbsBasicMinerals loads the file, resolves
 * command-line names through VariationsByName or range names, and hands them to flattening,
 * deportment or point classification. All parsing and printing use invariant culture. The elements
 * verb instead reads a separate CSV palette into an ElementDatabase.
 */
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
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Welteren.Report.Calculations;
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
        /// <summary>
        /// Returns the built database together with the variations keyed by mineral name, because
        /// the verbs receive names on the command line but query the database by variation id.
        /// </summary>
        public sealed class Loaded
        {
            public MineralDatabase Database;
            public Dictionary<string, MineralDatabaseVariation> VariationsByName;
        }

#pragma warning disable 612, 618 // the entities are built here the way the database loads them (obsolete setters)
        /// <summary>
        /// Expects top-level keys "minerals", "solidSolutions", "unclassifiedColour" and
        /// "unclassifiedDensity". Each solid solution may omit "ranges" and any formula. When
        /// background is null, a new empty range definition is used in its place.
        /// </summary>
        public static Loaded Load(string file, SolidSolutionCompositionalRangeDefinition background = null)
        {
            var json = JObject.Parse(File.ReadAllText(file));
            var parser = new ChemicalFormulaParser();
            var minerals = new Dictionary<string, Mineral>();
            var variations = new Dictionary<string, MineralDatabaseVariation>();
            // Gives each mineral entry its position in the file: the first mineral gets 0, the
            // second 1, and so on.
            var sequence = 0;
            foreach (var m in json["minerals"])
            {
                var name = (string)m["name"];
                // The guid is created from the mineral name under a namespace guid that is
                // obtained for the text "mineral". If a name appears twice, the later mineral
                // replaces the earlier one here and in variations.
                var mineral = new Mineral { Guid = GuidUtility.Create(GuidUtility.CreateSolidSolutionGuid("mineral"), name) };
                minerals[name] = mineral;
                var colour = ((string)m["colour"]).FromHexString();
                var properties = new Dictionary<string, CustomMineralProperty>
                {
                    { "Density", new CustomNumericMineralProperty("Density", (double)m["density"], "g/cm3") }
                };
                // The formula is parsed into weight percentages per element, and these become the
                // entry's elemental assay.
                var assay = parser.ParseWeightPercentage((string)m["formula"]);
                var entry = new MineralDatabaseEntry(mineral.Id, sequence++, (string)m["class"], (string)m["group"], name, name,
                    colour, colour, colour, colour, properties, assay, null, false, false);
                // The mineral name serves as both the variation key and its display name, so
                // command-line names must match the JSON names exactly.
                variations[name] = new MineralDatabaseVariation(new MineralVariationIdStandard(name, mineral.Guid), name, entry);
            }

            // These lists are filled across all solid solutions and are handed to the database
            // only after the loop.
            var solidSolutions = new List<ISolidSolution>();
            var assays = new List<CompositionalRangeAssay>();
            // The measured composition of each compositional range, given by a formula.
            Action<CompositionalRange, JToken> addAssay = (range, formula) =>
            {
                // A missing formula key gives a null token, so that range gets no assay rows.
                // Otherwise one row is added per parsed element, keyed by atomic number.
                if (formula != null)
                    foreach (var kv in parser.ParseWeightPercentage((string)formula))
                        assays.Add(new CompositionalRangeAssay(range, Guid.Empty, kv.Key.AtomicNumber, kv.Value));
            };
            var definitions = new List<SolidSolutionCompositionalRangeDefinition>();
            // A single grouping level is shared by the category of every solid solution.
            var group = new GroupingLevel { Name = "Group" };
            foreach (var s in json["solidSolutions"])
            {
                var name = (string)s["name"];
                var solidSolution = new SolidSolution(name, new Category(name, null, group)) { Guid = GuidUtility.CreateSolidSolutionGuid(name) };
                // End members are looked up by mineral name, so they must appear in "minerals". An
                // unknown name throws KeyNotFoundException.
                solidSolution.ListEndMembers = s["endMembers"].Select(e => minerals[(string)e]).ToList();
                solidSolutions.Add(solidSolution);

                // Index 0 is always the full range, coloured with the solid solution's own colour.
                // Its assay comes from the solid solution's "formula".
                var ranges = new List<CompositionalRange> { CompositionalRange.CreateFullRange(name, ((string)s["colour"]).FromHexString()) };
                addAssay(ranges[0], s["formula"]);
                // Without "ranges", the solid solution has only the full range.
                foreach (var r in s["ranges"] ?? new JArray())
                {
                    // Each point is a two-element array [x, y] converted to float.
                    var points = r["points"].Select(p => new PointF((float)p[0], (float)p[1])).ToList();
                    var range = CompositionalRange.CreateRangeWithPoints((string)r["name"], ((string)r["colour"]).FromHexString(), points);
                    // Only the explicit ranges are enabled here; the full range keeps the state it
                    // was created with.
                    range.Enabled = true;
                    ranges.Add(range);
                    addAssay(range, r["formula"]);
                }
                // The definition needs the finished range list, so all ranges are built first.
                var definition = new SolidSolutionCompositionalRangeDefinition(solidSolution, ranges)
                {
                    VertexStore = Newtonsoft.Json.JsonConvert.SerializeObject(
                        // Two vertices are stored in reverse order (the definition reverses them on reading).
                        (s["endMembers"].Count() == 2 ? s["endMembers"].Reverse() : s["endMembers"]).Select(e => minerals[(string)e].Guid).ToList())
                };
                // The back-link from each range to its definition can only be set after the
                // definition exists, which is why it runs in a second pass.
                foreach (var range in ranges)
                    range.SetSolidCompositionalRangeForTests(definition);
                definitions.Add(definition);
            }

            // The empty dictionary and the empty list of sum spectra are passed as they stand. The
            // unclassified colour and density come from the top-level JSON keys.
            var database = new MineralDatabase(solidSolutions, definitions, variations.Values.ToList(), new Dictionary<string, double>(),
                ((string)json["unclassifiedColour"]).FromHexString(), (double)json["unclassifiedDensity"], MineralId.Unclassified,
                background ?? new SolidSolutionCompositionalRangeDefinition(), RecipeId.EmptyRecipeId, assays, new List<SumSpectrumMetadata>());
            return new Loaded { Database = database, VariationsByName = variations };
        }
#pragma warning restore 612, 618
    }

    /// <summary>
    /// Each verb returns 2 after printing usage when arguments are missing, and 0 when it finishes.
    /// </summary>
    public static class VerbsBasicMinerals
    {
        /// <summary>
        /// Keeps decimal points as '.' when parsing arguments and printing, whatever the machine's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        [Verb("minerals", "MINERALS.json [NAME...]  the mineral database: minerals, hierarchy, colours, densities, assays and compositional ranges")]
        static int Minerals(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: minerals MINERALS.json [NAME...]"); return 2; }
            var loaded = MineralReferenceFile.Load(args[0]);
            var db = loaded.Database;
            // With explicit names, only those are printed; otherwise every mineral in the file is
            // printed. A name not in the file throws at the lookup below.
            var names = args.Length > 1 ? args.Skip(1) : loaded.VariationsByName.Keys;
            foreach (var name in names)
            {
                var entry = db.GetMineralEntry(loaded.VariationsByName[name].Id);
                // The colour is taken at the Mineral classification level and printed in HTML form
                // by ColorTranslator.
                Console.WriteLine($"{name}: class {entry.Class}, group {entry.Group}, colour {ColorTranslator.ToHtml(entry.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Mineral))}, density {entry.Density.ToString(Inv)}");
                // Elements are sorted by atomic number and shown with two decimals; for example, a
                // value of 12.3456 prints as 12.35%.
                Console.WriteLine("  assay " + string.Join(", ", entry.ElementalAssay.OrderBy(a => a.Key.AtomicNumber).Select(a => string.Format(Inv, "{0} {1:0.00}%", a.Key.Symbol, a.Value))));
                // Lists every solid solution that has this mineral as an end member, or nothing
                // after the label when there is none.
                Console.WriteLine("  in solid solution(s) " + string.Join(", ", db.GetSolidSolutionsForEndMember(entry.Id).Select(s => s.NameTypeSafe.ToString())));
            }
            Console.WriteLine("compositional ranges:");
            // Ranges are listed in Sequence order, with names padded into fixed-width columns.
            foreach (var range in db.CompositionalRangesById.Values.OrderBy(r => r.Sequence))
                Console.WriteLine(string.Format(Inv, "  {0,-28} class {1,-10} type {2,-18} colour {3} density {4:0.###}",
                    range.Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange],
                    range.Name[MineralDatabaseHierarchy.ReportingLevel.Class], range.Name[MineralDatabaseHierarchy.ReportingLevel.Type],
                    ColorTranslator.ToHtml(range.Colour[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange]), range.Density));
            return 0;
        }

        /// <summary>
        /// "Forsterite=0.8,Fayalite=0.2": proportions of mineral variations by name.
        /// </summary>
        private static Dictionary<MineralVariationId, double> Composition(MineralReferenceFile.Loaded loaded, string text) =>
            text.Split(',').Select(p => p.Split('=')).ToDictionary(p => loaded.VariationsByName[p[0].Trim()].Id, p => double.Parse(p[1], Inv));

        /// <summary>
        /// Each argument after the file is a separate mixture and is flattened independently.
        /// </summary>
        [Verb("flatten", "MINERALS.json NAME=PROPORTION,...  place a mixture of end members on the compositional ranges of its solid solutions")]
        static int Flatten(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("usage: flatten MINERALS.json NAME=PROPORTION,..."); return 2; }
            var loaded = MineralReferenceFile.Load(args[0]);
            var engine = new CompositionalFlattenEngine(loaded.Database);
            foreach (var text in args.Skip(1))
            {
                Dictionary<SolidSolutionCompositionalRangeId, CompositionResult> result;
                // When accepted is false, the line is marked rejected, but the result entries are
                // still printed below.
                var accepted = engine.ComputeSolidSolutionComposition(Composition(loaded, text), out result, false);
                Console.WriteLine(text + (accepted ? "" : " : rejected (falls in a disabled or impossible range)"));
                // One line per solid solution and compositional range in the result, with the
                // concentration and the position inside the range.
                foreach (var kv in result)
                    Console.WriteLine(string.Format(Inv, "  {0,-20} {1,-20} concentration {2:0.###} at ({3:0.##}, {4:0.##})",
                        kv.Key.SolidSolutionName.ToString(), kv.Key.CompositionalRange.Name, kv.Value.Concentration, kv.Value.Position.X, kv.Value.Position.Y));
            }
            return 0;
        }

        /// <summary>
        /// The measured bulk weight of each compositional range, as read from the command line (input of the job).
        /// </summary>
        private sealed class BulkWeights : IBulkMineralResultByWeight
        {
            /// <summary>
            /// The percentages are computed once, here, from the same dictionary that is stored as
            /// BulkValue.
            /// </summary>
            public BulkWeights(IMineralDatabase database, Dictionary<CompositionalRangeEntry, double> weights)
            {
                MineralDatabase = database;
                BulkValue = weights;
                BulkValuePercent = ComputePercents(weights);
            }

            public override IMineralDatabase MineralDatabase { get; }
            public override Dictionary<CompositionalRangeEntry, double> BulkValue { get; protected set; }
            public override Dictionary<CompositionalRangeEntry, double> BulkValuePercent { get; protected set; }
        }

        /// <summary>
        /// Arguments take the form RANGE=WEIGHT, where RANGE is a compositional-range-level name as
        /// printed by the minerals verb.
        /// </summary>
        [Verb("deportment", "MINERALS.json RANGE=WEIGHT...  how each element's mass is split across the minerals of a bulk weight result")]
        static int Deportment(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("usage: deportment MINERALS.json RANGE=WEIGHT..."); return 2; }
            var db = MineralReferenceFile.Load(args[0]).Database;
            // Two ranges with the same name would make ToDictionary throw ArgumentException.
            var ranges = db.CompositionalRangesById.Values.ToDictionary(r => r.Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange]);
            // An unknown range name throws KeyNotFoundException, and a range given twice throws
            // ArgumentException.
            var weights = args.Skip(1).Select(a => a.Split('=')).ToDictionary(a => ranges[a[0]], a => double.Parse(a[1], Inv));
            var deportments = new DeportmentFactory().CalculateFullDeportment(new BulkWeights(db, weights));
            foreach (var deportment in deportments.OrderBy(d => d.Element.AtomicNumber))
            {
                Console.WriteLine(string.Format(Inv, "{0} (element mass {1:0.###})", deportment.Element.Symbol, deportment.ElementMass));
                // Each range's share of the element is printed from the largest to the smallest.
                foreach (var kv in deportment.Deportment.OrderByDescending(d => d.Value))
                    Console.WriteLine(string.Format(Inv, "  {0,-20} {1:0.000} of it", kv.Key.Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange], kv.Value));
            }
            return 0;
        }

        /// <summary>
        /// A measured X-ray point of the input: its coordinate and the square of image pixels it stands for.
        /// </summary>
        private sealed class InputPoint : IXRayPosition, IXRayId
        {
            /// <summary>
            /// The region is a square of side size placed around the point using integer halves.
            /// For (10,10) with size 5 it starts at (8,8) and covers 8 to 12; with size 4 it starts
            /// at (8,8) and covers 8 to 11, so even sizes sit one pixel off centre.
            /// </summary>
            public InputPoint(Point point, int size)
            {
                XRayCoordinate = point;
                RepresentedRegion = new ImageRegion(new Rectangle(point.X - size / 2, point.Y - size / 2, size, size));
            }

            public Point XRayCoordinate { get; }
            public IImageRegion RepresentedRegion { get; }
            public int RepresentedRegionPixelCount => RepresentedRegion.PixelCount;
            /// <summary>
            /// The point serves as its own X-ray id.
            /// </summary>
            public IXRayId XrayId => this;
            /// <summary>
            /// Input points are never treated as long-count pixels.
            /// </summary>
            public bool LongCountPixel => false;
        }

        [Verb("classify-points", "MINERALS.json PYRAMIDDIR WIDTH HEIGHT X,Y,SIZE:NAME=PROPORTION,...[:MATCH] ...  classify X-ray points from their mineral matches and write the dominant concentration into a grey-level pyramid")]
        static int ClassifyPoints(string[] args)
        {
            // Needs the reference file, the pyramid folder, the width, the height and at least one
            // point.
            if (args.Length < 5) { Console.WriteLine("usage: classify-points MINERALS.json PYRAMIDDIR WIDTH HEIGHT X,Y,SIZE:NAME=PROPORTION,...[:MATCH] ..."); return 2; }
            var loaded = MineralReferenceFile.Load(args[0]);
            var engine = new CompositionalFlattenEngine(loaded.Database);
            var updates = new List<Tuple<IImageRegion, double>>();
            foreach (var text in args.Skip(4))
            {
                // A point argument has the form "X,Y,SIZE:composition[:match]"; for example
                // "10,12,5:Forsterite=0.8,Fayalite=0.2:0.9".
                var parts = text.Split(':');
                var xys = parts[0].Split(',').Select(v => int.Parse(v, Inv)).ToArray();
                // The match score defaults to 1.0 when the third part is missing. The count of end
                // members is the number of comma-separated pairs, so "Forsterite=0.8,Fayalite=0.2"
                // gives 2.
                var match = new MineralCombinationMatch(Composition(loaded, parts[1]), parts.Length > 2 ? double.Parse(parts[2], Inv) : 1.0, 0.0,
                    parts[1].Split(',').Length, new List<string>(), 0);
                // The last argument is the pixel count of the square, for example SIZE 5 gives 25.
                var point = PointClassificationResult.Create(engine, new InputPoint(new Point(xys[0], xys[1]), xys[2]),
                    new List<IMineralCombinationMatch> { match }, null, 10, xys[2] * xys[2]);
                var dominant = point.DominantCompositionalRange;
                // Takes the normalised concentration of the dominant range. If no entry matches,
                // FirstOrDefault yields 0, and a null dominant range prints as "unclassified".
                var concentration = point.MineralConcentrationsNormalised.Where(kv => kv.Key.CompositionalRange == dominant).Select(kv => kv.Value.Concentration).FirstOrDefault();
                Console.WriteLine(string.Format(Inv, "({0}, {1}) {2} concentration {3:0.###}, spectral match {4}, area {5} um2",
                    xys[0], xys[1], dominant?.Name ?? "unclassified", concentration, point.SpectralMatch, point.AreaMicronSq));
                // Updates are collected and written to the pyramid in one call after all points
                // are classified.
                updates.Add(Tuple.Create(point.Pixel.RepresentedRegion, concentration));
            }
            // The pyramid is sized from WIDTH and HEIGHT and is disposed once the update is done.
            using (var pyramid = new GrayScalePyramid(args[1], new Size(int.Parse(args[2], Inv), int.Parse(args[3], Inv)), new PyramidImageCache()))
                pyramid.Update(updates);
            Console.WriteLine("written to pyramid " + args[1]);
            return 0;
        }

        [Verb("elements", "ELEMENTS.csv [SYMBOL...]  the element database: element colours, display order and default display elements")]
        static int Elements(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: elements ELEMENTS.csv [SYMBOL...]"); return 2; }
            // The element palette rows (atomic number, colour, display order, shown by default), as the host reads them from the reference database.
            var colours = new Dictionary<int, ElementColour>();
            // Blank lines and lines whose first character is '#' are skipped; a '#' after leading
            // spaces does not mark a comment.
            foreach (var line in File.ReadAllLines(args[0]).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                // Columns are atomic number, colour (a WPF colour name or hex string), display
                // order and a true/false default-display flag. A repeated atomic number replaces
                // the earlier row.
                var cells = line.Split(',');
                var z = int.Parse(cells[0], Inv);
                colours[z] = new ElementColour(z, (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cells[1].Trim()))
                {
                    SortOrder = int.Parse(cells[2], Inv),
                    DefaultChecked = bool.Parse(cells[3].Trim())
                };
            }
            var elements = new ElementDatabase();
            // The element database is rebuilt from the parsed palette before any query below.
            elements.ReInitialise(colours);
            Console.WriteLine($"{elements.MaxAtomicNumber} elements");
            foreach (var symbol in args.Skip(1))
                Console.WriteLine($"{symbol}: colour {ColorTranslator.ToHtml(elements.GetElementColour(symbol))}");
            // Only the first 20 elements of the display order are printed, converted from atomic
            // numbers to symbols.
            Console.WriteLine("display order: " + string.Join(" ", elements.GetElementsInDisplayOrder().Take(20).Select(z => QSPeriodicTable.GetElement(z).Symbol)) + " ...");
            Console.WriteLine("shown by default: " + string.Join(" ", elements.GetDefaultDisplayElements().Select(z => QSPeriodicTable.GetElement(z).Symbol)));
            return 0;
        }
    }
}
