/*
 * Registers the mineral-match verb. It loads a measured spectrum and the end-member reference
 * spectra from files, groups the end members into the solid solutions named on the command line,
 * and hands both to the mineral analyser. It then prints the best matches with their compositions.
 * Reference spectra are keyed by their file name without extension, and the solid-solution
 * specifications refer to end members only through those keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.XrayAnalysis.WelterenMineralAnalysis;

namespace Host
{
    /// <summary>
    /// The mineral analyser of the classification engine on spectrum files.
    /// </summary>
    public static class VerbsAnalyser
    {
        /// <summary>
        /// Each solid solution named on the command line gets one of these sources, carrying the
        /// given name and a new Guid created when the source is built.
        /// </summary>
        private sealed class SolidSolutionSource : SolidSolutionName.ISource
        {
            public SolidSolutionSource(string name) { NameAsString = name; }
            public string NameAsString { get; }
            public Guid Id { get; } = Guid.NewGuid();
        }

        [Verb("mineral-match", "SPECTRUM.msa SOLIDSOLUTION=ENDMEMBER.msa[,ENDMEMBER.msa...]... [--max N] [--minerals-per-spectrum N]  match a measured spectrum against the end-member reference spectra of solid solutions (best matches first)")]
        static int MineralMatch(string[] args)
        {
            // Reads an integer option as the argument that follows its name. If the name appears
            // twice, IndexOf returns the first occurrence. If the name is absent, the result is
            // null and the caller keeps its default.
            var option = new Func<string, int?>(name =>
            {
                var at = Array.IndexOf(args, name);
                return at >= 0 ? int.Parse(args[at + 1], CultureInfo.InvariantCulture) : (int?)null;
            });
            var measured = EmsSpectrum.LoadFromFile(args[0], false);
            var spectrum = new SpectrumForClassification(measured);
            var referenceSpectra = new Dictionary<MineralVariationIdStandard, ISpectrumForClassification<long>>();
            var solidSolutions = new List<SolidSolutionSpecification>();
            // Solid-solution arguments run from the second argument up to the first one starting
            // with --. For example, 'a.msa Ol=fo.msa,fa.msa --max 5' gives one solid solution Ol
            // with end members fo and fa.
            foreach (var argument in args.Skip(1).TakeWhile(a => !a.StartsWith("--")))
            {
                // The count of 2 splits only at the first '='. The name is everything before it,
                // and the rest is the comma-separated list of end-member files.
                var parts = argument.Split(new[] { '=' }, 2);
                var endMembers = parts[1].Split(',').Select(file =>
                {
                    var id = new MineralVariationIdStandard(System.IO.Path.GetFileNameWithoutExtension(file));
                    // An end member listed under two solid solutions is loaded twice, and the
                    // second load overwrites the entry under the same id.
                    referenceSpectra[id] = new SpectrumForClassification(EmsSpectrum.LoadFromFile(file, false));
                    return id;
                }).ToList();
                solidSolutions.Add(new SolidSolutionSpecification(new SolidSolutionName(new SolidSolutionSource(parts[0])), true, false, endMembers));
            }

            using (var analyser = new WelterenMineralAnalyser())
            {
                // A measured file without an acquisition system or detector name falls back to SEM
                // and EDS. The other reference collections are passed empty.
                analyser.SetReferencesForConfiguration(new SystemConfiguration(measured.AcquisitionSystem ?? "SEM", measured.RtDet ?? "EDS", measured.BeamKeV),
                    new Dictionary<int, ISpectrumForClassification<long>>(), referenceSpectra, solidSolutions, new ElementExchangeGroupVariation[0]);
                // Settings is read, changed and written back through the property. Without
                // --minerals-per-spectrum the current limit is kept.
                var settings = analyser.Settings;
                settings.MaxNumMineralsPerSpectrum = option("--minerals-per-spectrum") ?? settings.MaxNumMineralsPerSpectrum;
                analyser.Settings = settings;

                // Passes --max as the match count, or 3 when it is absent. An empty result prints
                // 'unclassified' and no match lines.
                var matches = analyser.GetPossibleMatches(spectrum, option("--max") ?? 3, true, new SolidSolutionName[0]);
                if (matches.Count == 0)
                {
                    Console.WriteLine("unclassified");
                }
                foreach (var match in matches)
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: match {1:F4}, error {2:F2}%, {3}", match.MineralNameAsString, match.SpectralMatch, match.RawError,
                        string.Join(", ", match.MineralCompositionsNormalized.Select(m => string.Format(CultureInfo.InvariantCulture, "{0} {1:F3}", m.Key.AsReadableString(), m.Value)))));
                }
            }
            return 0;
        }
    }
}
