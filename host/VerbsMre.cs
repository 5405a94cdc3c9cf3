/*
 * Console verbs that open a mineral reference database through MreBusiness and read or edit its
 * Dana category tree, minerals, colours, recipes and solid solutions. Each verb opens its own
 * MreBusiness through Open and disposes it at the end of a using block. Edits exist only in that
 * instance until Save calls SaveChanges. The editing verbs make their change, print what they did,
 * then return Save's result: 0 when saved, 1 on MreException after listing every mineral's errors
 * and warnings. Categories given by full name are located through FindCategory, which searches
 * every grouping level.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Mre.Business;
using Rendario.Mre.Business.Factory;
using Rendario.Mre.Exceptions;

namespace Host
{
    /// <summary>
    /// The mineral reference editor's jobs (part 011): open a mineral reference database through
    /// MreBusiness, edit minerals, categories, colours and solid solutions, and save.
    /// </summary>
    public static class VerbsMre
    {
        /// <summary>
        /// As the editor opens a database: created from the reference database when missing, and
        /// migrated (the schema migrations only, as the database jobs run them).
        /// </summary>
        public static MreBusiness Open(string path)
        {
            // The SQLite provider is selected before the editor is constructed.
            VerbsDatabase.UseSQLite();
            // The path is made absolute, and the cache manager and NoLogicMigration are passed as
            // in the model verbs' reference loading.
            return new MreBusiness(Path.GetFullPath(path), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
        }

        /// <summary>
        /// Accepts any text the WPF ColorConverter understands, such as "#FF8000" or a named
        /// colour; the result is unboxed to Color.
        /// </summary>
        private static Color ParseColour(string text) => (Color)ColorConverter.ConvertFromString(text);

        private static Category FindCategory(MreBusiness mre, string fullName)
        {
            // Level indexes 0 to count-1 are fed to GetDanaLevelOrderedByPosition and the results
            // are flattened, so classes, groups and varieties are all searched. Single throws when
            // no category, or more than one, has exactly this full name; the match is
            // case-sensitive and untrimmed.
            return Enumerable.Range(0, mre.MineralGrouping.GetGroupingLevels().Count)
                .SelectMany(mre.MineralGrouping.GetDanaLevelOrderedByPosition)
                .Single(c => c.FullName == fullName);
        }

        /// <summary>
        /// Saves; an MreException is printed with the error summary of the minerals.
        /// </summary>
        private static int Save(MreBusiness mre)
        {
            try
            {
                mre.SaveChanges();
                Console.WriteLine("saved");
                return 0;
            }
            catch (MreException ex)
            {
                // The message's trailing whitespace is trimmed. Errors and warnings of every
                // mineral are then listed, not only those of the edited one. Other exception types
                // are not caught here.
                Console.WriteLine("MreException: " + ex.Message.TrimEnd());
                foreach (var message in mre.Mineral.GetAll().SelectMany(m => m.GetErrorsAndWarnings()))
                {
                    Console.WriteLine($"  {message.Type}: {message.Message}");
                }
                return 1;
            }
        }

        [Verb("mre-open", "DB  open DB as the editor does (created from the reference database when missing, migrated) and count what it holds")]
        static int MreOpen(string[] args)
        {
            // Opening alone may create and migrate the file. The counts then show what it holds.
            using (var mre = Open(args[0]))
            {
                Console.WriteLine($"minerals {mre.Mineral.GetAll().Count}");
                Console.WriteLine($"recipes {mre.Recipe.GetAll().Count}");
                Console.WriteLine($"solid solutions {mre.SolidSolution.GetAll().Count}");
                Console.WriteLine($"mineral properties {mre.PropertyDescriptor.GetMineralPropertyDescriptors().Count}, measured item properties {mre.PropertyDescriptor.GetMeasuredItemPropertyDescriptors().Count}");
                Console.WriteLine($"configurations {mre.SystemConfiguration.SupportedConfigurations().Count()}");
                // HasChanges is printed after the reads, before any edit.
                Console.WriteLine($"unsaved changes {mre.HasChanges()}");
            }
            return 0;
        }

        [Verb("mre-add-mineral", "DB \"CLASS|GROUP|MINERAL|VARIETY\" #RRGGBB [EL=PERCENT...]  add a mineral under the Dana path (missing categories are created in that colour) with its chemistry, and save")]
        static int MreAddMineral(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                // One name per grouping level is expected. The code indexes names[3] and
                // levels[3], so it needs four levels and four names.
                var names = args[1].Split('|');
                var colour = ParseColour(args[2]);
                var levels = mre.MineralGrouping.GetGroupingLevels();
                Category parent = null;
                // Every level except the last is walked, starting from the top-level classes. An
                // existing category with the name under the current parent is reused, matched
                // trimmed and case-insensitively. Otherwise a new one is created in the given
                // colour. Either way, it becomes the parent for the next level.
                for (var i = 0; i < levels.Count - 1; i++)
                {
                    var siblings = parent != null ? parent.SubCategories : mre.MineralGrouping.GetAllDanaClasses();
                    parent = mre.MineralGrouping.DanaNameAlreadyExists(names[i], parent)
                        ? siblings.First(c => string.Equals(c.Name.Trim(), names[i].Trim(), StringComparison.OrdinalIgnoreCase))
                        : mre.MineralGrouping.CreateDanaCategory(names[i], levels[i], parent, colour);
                }

                // The variety name must be new under the final parent. Otherwise 1 is returned,
                // and any categories the loop created are not saved by this verb.
                if (mre.MineralGrouping.DanaNameAlreadyExists(names[3], parent))
                {
                    Console.WriteLine($"a variety named {names[3]} exists already under {parent.FullName}");
                    return 1;
                }

                // The mineral is created first, then attached to its new variety in the same
                // colour.
                var mineral = mre.Mineral.CreateMineral();
                mre.MineralGrouping.CreateDanaVariety(names[3], levels[3], parent, colour, mineral);
                // Components start at args[3] because args[2] is the colour. Each is split on '='
                // and parsed with the invariant culture, so "Fe=46.55" adds Fe at 46.55.
                foreach (var component in args.Skip(3).Select(a => a.Split('=')))
                {
                    mre.MineralComponent.AddComponent(mineral, component[0], float.Parse(component[1], CultureInfo.InvariantCulture));
                }
                // The printed name is read from the mineral after the variety has been attached.
                Console.WriteLine($"mineral \"{mineral.Name}\" at {mineral.DanaVarietyCategory.FullName}");
                return Save(mre);
            }
        }

        [Verb("mre-rename-mineral", "DB OLDNAME NEWNAME  rename a mineral (its Dana variety) and save")]
        static int MreRenameMineral(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                // Single requires exactly one mineral with the exact old name. The rename is done
                // on its variety category, and mineral.Name is read back afterwards to show the
                // result.
                var mineral = mre.Mineral.GetAll().Single(m => m.Name == args[1]);
                mineral.DanaVarietyCategory.Name = args[2];
                Console.WriteLine($"mineral \"{args[1]}\" -> \"{mineral.Name}\"");
                return Save(mre);
            }
        }

        [Verb("mre-list", "DB  list the Dana hierarchy with colours, then the minerals with their chemistry and solid solutions")]
        static int MreList(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                // The default palette is fetched once and used for every colour printed below.
                var palette = mre.CategoryPalette.GetDefaultPalette();
                void Print(Category category, int depth)
                {
                    // Each category is indented two spaces per depth level.
                    Console.WriteLine($"{new string(' ', depth * 2)}{category.CategoryId} {category.Name} {category.GetColor(palette)}");
                    // Subcategories are ordered by CategoryId with ordinal comparison, so "10"
                    // sorts before "9".
                    foreach (var sub in category.SubCategories.OrderBy(c => c.CategoryId, StringComparer.Ordinal))
                    {
                        Print(sub, depth + 1);
                    }
                }
                // Top-level classes are printed in the order GetAllDanaClasses returns them, each
                // followed recursively by its subtree.
                foreach (var danaClass in mre.MineralGrouping.GetAllDanaClasses())
                {
                    Print(danaClass, 0);
                }
                foreach (var mineral in mre.Mineral.GetAll())
                {
                    var chemistry = string.Join(" ", mineral.ListComponents.Select(c => string.Format(CultureInfo.InvariantCulture, "{0}={1}", c.ElementSymbol, c.Percentage)));
                    var solutions = string.Join(", ", mineral.ListSolidSolutions.Select(s => s.Name));
                    // The " in " clause appears only when the mineral belongs to at least one
                    // solid solution.
                    Console.WriteLine($"mineral {mineral.Position} \"{mineral.Name}\" {chemistry}{(solutions.Length > 0 ? " in " + solutions : "")}");
                }
            }
            return 0;
        }

        [Verb("mre-colour", "DB \"CATEGORY FULL NAME\" #RRGGBB  set a category's colour in the default palette and save")]
        static int MreColour(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                var category = FindCategory(mre, args[1]);
                // The colour is set in the default palette and then read back from it to confirm.
                category.SetColor(mre.CategoryPalette.GetDefaultPalette(), ParseColour(args[2]));
                Console.WriteLine($"{category.FullName} {category.GetColor(mre.CategoryPalette.GetDefaultPalette())}");
                return Save(mre);
            }
        }

        [Verb("mre-move", "DB \"CATEGORY FULL NAME\" before|after \"DESTINATION FULL NAME\"  move a category next to another and save")]
        static int MreMove(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                var source = FindCategory(mre, args[1]);
                var destination = FindCategory(mre, args[3]);
                // Only the exact word "before" places the source before the destination; any other
                // word, including "Before", places it after.
                mre.MineralGrouping.MoveToIndex(source, destination, args[2] == "before");
                // The source's CategoryId is printed after the move to show where it ended up.
                Console.WriteLine($"{source.FullName} is now {source.CategoryId}");
                return Save(mre);
            }
        }

        [Verb("mre-add-solid-solution", "DB NAME \"DANA GROUP FULL NAME\" MINERAL...  add a solid solution of the named end-member minerals and save")]
        static int MreAddSolidSolution(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                // A duplicate name is refused before anything is built, so 1 is returned with no
                // changes.
                if (mre.SolidSolution.NameExists(args[1]))
                {
                    Console.WriteLine($"a solid solution named {args[1]} exists already");
                    return 1;
                }
                var minerals = mre.Mineral.GetAll();
                var solidSolution = new SolidSolution(args[1], FindCategory(mre, args[2]));
                // args[2] names the Dana group category and every later argument is an end-member.
                // Each end-member must match exactly one mineral name, or Single throws before
                // CreateSolidSolution is reached.
                solidSolution.ListEndMembers.AddRange(args.Skip(3).Select(name => minerals.Single(m => m.Name == name)));
                mre.SolidSolution.CreateSolidSolution(solidSolution, mre.CategoryPalette.GetDefaultPalette());
                Console.WriteLine($"solid solution {solidSolution.Name} of {string.Join(", ", solidSolution.ListEndMembers.Select(m => m.Name))}");
                return Save(mre);
            }
        }

        [Verb("mre-edit-solid-solution", "DB NAME [--name NEWNAME] [--members MINERAL,...] [--series true|false]  edit a solid solution (its name, end-member minerals, series flag) and save it through the editor's update")]
        static int MreEditSolidSolution(string[] args)
        {
            // Returns the argument after the first occurrence of name, or null when the option is
            // absent or last. For "DB S --series true", Option("--series") is "true".
            string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            using (var mre = Open(args[0]))
            {
                // Exactly one solid solution must carry the name args[1], otherwise Single throws.
                var solidSolution = mre.SolidSolution.GetAll().Single(s => s.Name == args[1]);
                var name = Option("--name") ?? solidSolution.Name;
                // As the add does: a name no other solid solution holds. The edit also refuses an empty name.
                if (string.IsNullOrWhiteSpace(name) || !string.Equals(name, solidSolution.Name, StringComparison.OrdinalIgnoreCase) && mre.SolidSolution.NameExists(name))
                {
                    Console.WriteLine(string.IsNullOrWhiteSpace(name) ? "a solid solution needs a name" : $"a solid solution named {name} exists already");
                    return 1;
                }
                // A change of case only, such as Olivine to OLIVINE, skips the NameExists test
                // above, because the comparison with the current name ignores case.
                solidSolution.Name = name;
                // --members replaces the whole end-member list. It is cleared, then refilled from
                // the comma-separated names, and each name must match exactly one mineral.
                if (Option("--members") != null)
                {
                    var minerals = mre.Mineral.GetAll();
                    solidSolution.ListEndMembers.Clear();
                    solidSolution.ListEndMembers.AddRange(Option("--members").Split(',').Select(name => minerals.Single(m => m.Name == name)));
                }
                // bool.Parse accepts "true" or "false" in any case. Without --series the flag
                // keeps its current value.
                solidSolution.Series = Option("--series") != null ? bool.Parse(Option("--series")) : solidSolution.Series;
                // The update receives the default palette, as the add does.
                mre.SolidSolution.UpdateSolidSolution(solidSolution, mre.CategoryPalette.GetDefaultPalette());
                Console.WriteLine($"solid solution {solidSolution.Name}{(solidSolution.Series ? " (series)" : "")} of {string.Join(", ", solidSolution.ListEndMembers.Select(m => m.Name))}");
                return Save(mre);
            }
        }

        [Verb("mre-delete-solid-solution", "DB NAME  delete a solid solution (its end-member links and compositional ranges go with it) and save")]
        static int MreDeleteSolidSolution(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                // Single throws when no solid solution has exactly this name. The deletion is
                // written by Save below.
                mre.SolidSolution.DeleteSolidSolution(mre.SolidSolution.GetAll().Single(s => s.Name == args[1]));
                Console.WriteLine($"solid solution {args[1]} deleted");
                return Save(mre);
            }
        }

        [Verb("mre-recipes", "DB  list the recipes with their minerals")]
        static int MreRecipes(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                var recipes = mre.Recipe.GetAll();
                Console.WriteLine($"{recipes.Count} recipes");
                foreach (var recipe in recipes)
                {
                    // Each recipe lists the mineral of each of its rule sets, in rule-set order.
                    Console.WriteLine($"{recipe.Name}: {string.Join(", ", recipe.RuleSets.Select(rs => rs.Mineral.Name))}");
                }
            }
            return 0;
        }

        [Verb("mre-element-spectra", "DB  list the element reference spectra of each supported SEM configuration")]
        static int MreElementSpectra(string[] args)
        {
            using (var mre = Open(args[0]))
            {
                foreach (var configuration in mre.SystemConfiguration.SupportedConfigurations())
                {
                    var spectra = mre.ElementSpectrum.GetElementSpectra(configuration);
                    // Atomic numbers are listed in the order GetElementSpectra returns them. The
                    // voltage is printed with the invariant culture.
                    Console.WriteLine($"{configuration.SemType} / {configuration.XrayDetector} / {configuration.BeamVoltageKV.ToString(CultureInfo.InvariantCulture)} kV: {spectra.Count} spectra, Z = {string.Join(" ", spectra.Select(s => s.AtomicNumber))}");
                }
            }
            return 0;
        }
    }
}
