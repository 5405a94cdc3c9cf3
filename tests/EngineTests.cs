/*
 * Exercises the mineral spectrum analyser and the recipe copier. EngineTests builds synthetic
 * 1024-channel spectra with Peaks and blends them with Mix. It registers three end members in two
 * solid solutions through SetReferencesForConfiguration, then checks matching, thresholds,
 * exclusions, the Settings copy and the mineral-match, mineral-synthesize and spectrum-quantify
 * verbs. RecipeCopierTests stores one new recipe in a migrated SQLite reference database, copies
 * it into a measurement database and compares recipe, mineral and element-reference counts.
 * File-writing tests use their own GUID-named temp folder and delete it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.XrayAnalysis.WelterenMineralAnalysis;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The mineral analyser the Bootstrapper registers: end-member reference spectra of two solid
    /// solutions (A and B in the first, C in the second), each a peak at its own energy.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// A minimal name source, so a solid solution can be built from a plain string; every
        /// instance gets a new Guid.
        /// </summary>
        private sealed class Name : SolidSolutionName.ISource
        {
            public Name(string name) { NameAsString = name; }
            public string NameAsString { get; }
            public Guid Id { get; } = Guid.NewGuid();
        }

        private readonly MineralVariationIdStandard _a = new MineralVariationIdStandard("A");
        private readonly MineralVariationIdStandard _b = new MineralVariationIdStandard("B");
        private readonly MineralVariationIdStandard _c = new MineralVariationIdStandard("C");
        private readonly SolidSolutionName _first = new SolidSolutionName(new Name("First"));
        private readonly SolidSolutionName _second = new SolidSolutionName(new Name("Second"));
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a freshly
        /// configured analyser even after another test changed settings or disabled a solid
        /// solution.
        /// </summary>
        private readonly WelterenMineralAnalyser _analyser = new WelterenMineralAnalyser();

        public EngineTests()
        {
            // C has two peaks (channels 500 and 200), while A and B have one each; no reference
            // has a peak near channel 800, which the unknown-spectrum test relies on.
            var spectra = new Dictionary<MineralVariationIdStandard, ISpectrumForClassification<long>>
            {
                [_a] = Peaks(1e5, 100), [_b] = Peaks(1e5, 300), [_c] = Peaks(1e5, 500, 200)
            };
            // First groups A and B and Second holds only C; the int-keyed dictionary is passed
            // empty and no element exchange groups are given.
            _analyser.SetReferencesForConfiguration(new SystemConfiguration("SEM", "Detector", 15),
                new Dictionary<int, ISpectrumForClassification<long>>(), spectra,
                new[]
                {
                    new SolidSolutionSpecification(_first, true, false, new[] { _a, _b }),
                    new SolidSolutionSpecification(_second, true, false, new[] { _c })
                },
                new ElementExchangeGroupVariation[0]);
        }

        /// <summary>1024 channels of 0.02 keV with a Gaussian peak at each channel given (equal counts), plus a flat background.</summary>
        private static Spectrum Peaks(double counts, params int[] channels)
        {
            // Each channel is 0.01 plus a Gaussian of width 6 channels per peak. For one peak at
            // channel 100 the curve sums to about 15.04 (6·√(2π)) and the background to 10.24, so
            // at 1e5 counts the peak channel gets about 1e5·1.01/25.28 ≈ 3995 and a far channel
            // about 40.
            var points = Enumerable.Range(0, 1024).Select(c => 0.01 + channels.Sum(p => Math.Exp(-0.5 * Math.Pow((c - p) / 6.0, 2)))).ToArray();
            var total = points.Sum();
            return new Spectrum(points.Select(p => (long)Math.Round(p * counts / total)), 15, 0.02, 0.13, 0, 1, 1, 0);
        }

        private static Spectrum Mix(double counts, params Tuple<double, ISpectrumForClassification<long>>[] parts)
        {
            // Each part is scaled to unit total, weighted by its fraction and the count, then
            // summed per channel; 0.7 and 0.3 of 1e5 give about 70000 counts in A's shape and
            // 30000 in C's.
            return new Spectrum(Enumerable.Range(0, 1024).Select(c => (long)Math.Round(parts.Sum(p => p.Item1 * counts * p.Item2.Points[c] / p.Item2.Points.Sum()))),
                15, 0.02, 0.13, 0, 1, 1, 0);
        }

        [Fact]
        public void MixedSpectrumIsMatchedToItsEndMembersInProportion()
        {
            var match = _analyser.AnalyseSpectrum(Mix(1e5, Tuple.Create(0.7, (ISpectrumForClassification<long>)Peaks(1e5, 100)), Tuple.Create(0.3, (ISpectrumForClassification<long>)Peaks(1e5, 500, 200))));

            Assert.NotNull(match);
            Assert.Equal(2, match.NumMinerals);
            Assert.Equal(0.7, match.MineralCompositionsNormalized[_a], 2);
            Assert.Equal(0.3, match.MineralCompositionsNormalized[_c], 2);
            Assert.True(match.SpectralMatch > 0.99, match.SpectralMatch.ToString());
            Assert.Equal("First,Second", match.MineralNameAsString);
        }

        [Fact]
        public void SpectrumUnlikeEveryReferenceIsUnknownUntilTheThresholdsAreRelaxed()
        {
            // 80% of the counts lie in a peak at channel 800, so only the 20% at B's channel 300
            // can be explained by a reference.
            var foreign = Mix(1e5, Tuple.Create(0.8, (ISpectrumForClassification<long>)Peaks(1e5, 800)), Tuple.Create(0.2, (ISpectrumForClassification<long>)Peaks(1e5, 300)));

            Assert.Null(_analyser.AnalyseSpectrum(foreign));
            Assert.Empty(_analyser.GetPossibleMatches(foreign, 5, true, new SolidSolutionName[0]));
            // Settings returns a copy, so the relaxed thresholds apply only once assigned back.
            var relaxed = _analyser.Settings;
            relaxed.UnclassifiedSpectralMatchThreshold = 0;
            relaxed.MinimumMineralConcentrationPerSpectrum = 0;
            _analyser.Settings = relaxed;
            // With both thresholds at zero a match comes back, made of B alone and with a spectral
            // match below 0.5.
            var match = _analyser.AnalyseSpectrumWithMineralConstraint(foreign, new SolidSolutionName[0], true);
            Assert.Equal(new[] { _b }, match.MineralCompositions.Keys.ToArray());
            Assert.True(match.SpectralMatch < 0.5, match.SpectralMatch.ToString());
        }

        [Fact]
        public void DisallowedAndDisabledSolidSolutionsTakeNoPart()
        {
            var pureA = Peaks(1e5, 100);

            Assert.Equal(new[] { _a }, _analyser.AnalyseSpectrum(pureA).MineralCompositions.Keys.ToArray());
            // Listing First in the constraint, with false as last argument, leaves no result for a
            // spectrum only First can explain.
            Assert.Null(_analyser.AnalyseSpectrumWithMineralConstraint(pureA, new[] { _first }, false));

            // Disabling First returns true and removes A from plain analysis too; Unclassified
            // cannot be enabled, so that call returns false.
            Assert.True(_analyser.SetSolidSolutionEnabled(_first, false));
            Assert.Null(_analyser.AnalyseSpectrum(pureA));
            Assert.False(_analyser.SetSolidSolutionEnabled(SolidSolutionName.Unclassified, true));
        }

        [Fact]
        public void MineralMatchVerbMatchesASpectrumFileAgainstEndMemberFiles()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mineralmatch-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                var write = new Func<string, ISpectrum, string>((name, spectrum) =>
                {
                    var file = System.IO.Path.Combine(dir, name + ".msa");
                    // Each spectrum is saved in EMSA text form as NAME.msa, and its path is
                    // returned for use as a verb argument.
                    System.IO.File.WriteAllText(file, new EmsSpectrum(spectrum, null, name).GetSpectrumAsEmsFormat());
                    return file;
                });
                var a = write("A", Peaks(1e5, 100));
                var b = write("B", Peaks(1e5, 300));
                var c = write("C", Peaks(1e5, 500, 200));
                var measured = write("measured", Mix(1e5, Tuple.Create(0.6, (ISpectrumForClassification<long>)Peaks(1e5, 300)), Tuple.Create(0.4, (ISpectrumForClassification<long>)Peaks(1e5, 500, 200))));

                // Each solid solution is passed as NAME=file[,file]; with --max 1 a single output
                // line is expected.
                var output = ReportsMeasurement.Run("mineral-match", measured, "First=" + a + "," + b, "Second=" + c, "--max", "1");

                // The error percentage is rewritten to 0.00% before comparing, so only match,
                // names and the 0.6 B and 0.4 C proportions must be exact.
                Assert.Equal(new[] { "First,Second: match 1.0000, error 0.00%, B 0.600, C 0.400" }, output.Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"error \d+\.\d+%", "error 0.00%")).ToArray());
            }
            finally
            {
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GalenaIsSynthesisedFromTheElementReferencesAndQuantifiedToItsChemistry()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galena-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                var galena = System.IO.Path.Combine(dir, "gn.msa");
                // Builds gn.msa for 86.6 wt% Pb and 13.4 wt% S using the database at ref.db, which
                // spectrum-quantify then uses on that file.
                ReportsMeasurement.Run("mineral-synthesize", System.IO.Path.Combine(dir, "ref.db"), "Pb=86.6,S=13.4", galena);

                // The Pb M line (2.345 keV) lies 4 channels from the S K line (2.307 keV): the fit still parts them.
                Assert.Equal(new[] { "match 1.0000", "  S     13.40 wt%  peak ratio 0.1340", "  Pb    86.60 wt%  peak ratio 0.8660" },
                    ReportsMeasurement.Run("spectrum-quantify", System.IO.Path.Combine(dir, "ref.db"), galena));
            }
            finally
            {
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SettingsAreACopyThatTakesEffectWhenSetBack()
        {
            // The copy is changed before the first query, yet that query still allows two
            // minerals; only after assigning it back does the 50/50 mix collapse to one.
            var settings = _analyser.Settings;
            settings.MaxNumMineralsPerSpectrum = 1;
            var mixed = Mix(1e5, Tuple.Create(0.5, (ISpectrumForClassification<long>)Peaks(1e5, 100)), Tuple.Create(0.5, (ISpectrumForClassification<long>)Peaks(1e5, 500, 200)));

            Assert.Equal(2, _analyser.GetPossibleMatches(mixed, 1, false, new SolidSolutionName[0]).Single().NumMinerals);
            _analyser.Settings = settings;
            Assert.Equal(1, _analyser.GetPossibleMatches(mixed, 1, false, new SolidSolutionName[0]).Single().NumMinerals);
        }
    }
}

namespace Tests
{
    using System.Data.SQLite;
    using System.IO;
    using Host;
    using Rendario.Applications.WelterenMineral.Database;
    using Rendario.Applications.WelterenMineral.Database.Copying;
    using Rendario.Applications.WelterenMineral.Utils.Databases;

    /// <summary>The recipe copier the Bootstrapper registers: a recipe of the reference database into a measurement database.</summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class RecipeCopierTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "recipecopier-" + Guid.NewGuid().ToString("N"));

        public RecipeCopierTests()
        {
            Directory.CreateDirectory(_dir);
            VerbsDatabase.UseSQLite();
        }

        public void Dispose()
        {
            // Locks are released and SQLite's pooled connections cleared so the database files are
            // no longer held open; a folder that still cannot be deleted is left in place.
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void RecipeAndItsReferenceDataAreCopiedIntoTheMeasurementDatabase()
        {
            var reference = new MineralReferenceDbContextFactory(Path.Combine(_dir, "reference.db"), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            reference.MigrateToLatest();
            RecipeId recipeId;
            using (var context = reference.Connect(DbConnectMode.Write))
            {
                // An existing palette and element palette are reused when the migrated database
                // has one; otherwise new ones are attached.
                var recipe = new Recipe("Copied recipe", context.PalettesList.FirstOrDefault() ?? new Palette { Name = "Palette" },
                    context.ElementPalettes.FirstOrDefault() ?? new ElementPalette("Elements"));
                context.RecipesList.Add(recipe);
                context.SaveChanges();
                recipeId = recipe.Id;
            }

            // The measurement database is created and filled with default mineral reference data
            // if the file is missing.
            var measurement = VerbsDatabase.MeasurementFactory(Path.Combine(_dir, "XRayData.db"), XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            measurement.MigrateToLatest();
            var copier = new RecipeCopier(reference);

            Assert.True(copier.CopyFromMineralReferenceDatabase(recipeId, measurement));
            // The empty recipe id is refused with false.
            Assert.False(copier.CopyFromMineralReferenceDatabase(RecipeId.EmptyRecipeId, measurement));
            using (var context = measurement.Connect(DbConnectMode.ReadOnly))
            using (var referenceContext = reference.Connect(DbConnectMode.ReadOnly))
            {
                // AsEnumerable makes Single filter in memory rather than inside the database
                // query.
                Assert.Equal("Copied recipe", context.RecipesList.AsEnumerable().Single(r => r.Id == recipeId).Name);
                Assert.Equal(referenceContext.MineralsList.Count(), context.MineralsList.Count());
                Assert.Equal(referenceContext.ElementReferenceSpectra.Count(), context.ElementReferenceSpectra.Count());
            }
        }
    }
}
