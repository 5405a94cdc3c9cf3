using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenMineralModel;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.RecipeHelpers;

namespace Host
{
    /// <summary>
    /// The classification engine's recipe jobs (part 023): a recipe's reference data loaded from
    /// the mineral reference database, as the classification loads it before a run.
    /// </summary>
    public static class VerbsClassification
    {
        [Verb("recipe-load", "REFDB RECIPE [MINERAL...] [--config SEM DETECTOR KV]  load RECIPE's reference data (mineral variations, solid solutions, element references) from the mineral reference database REFDB (created when missing); with MINERALs, the recipe is first made of those minerals")]
        static int RecipeLoad(string[] args)
        {
            var at = Array.IndexOf(args, "--config");
            var config = at >= 0
                ? new SystemConfiguration(args[at + 1], args[at + 2], double.Parse(args[at + 3], CultureInfo.InvariantCulture))
                : new SystemConfiguration("Teneo", "XFlash 6 Series", 15);
            var names = (at >= 0 ? args.Take(at) : args).ToArray();

            VerbsDatabase.UseSQLite();
            var factory = new MineralReferenceDbContextFactory(Path.GetFullPath(names[0]), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            new XRayDbContextWarmup(factory).Initialize();

            if (names.Length > 2)
            {
                using (var context = factory.Connect(DbConnectMode.Write))
                {
                    var recipe = new Recipe(names[1], context.PalettesList.FirstOrDefault() ?? new Palette { Name = "Palette" },
                        context.ElementPalettes.FirstOrDefault() ?? new ElementPalette("Elements"));
                    foreach (var mineralName in names.Skip(2))
                    {
                        recipe.RuleSets.Add(new RuleSet(recipe, context.MineralsList.AsEnumerable().Single(m => m.Name == mineralName)));
                    }

                    context.RecipesList.Add(recipe);
                    context.SaveChanges();
                }
            }

            var mineralService = new MineralService(new NearbyMineralFinderService());
            var loaderFactory = new MineralReferenceDataLoaderFactory(new ElementSpectraService(), mineralService.MineralCalculationService, new NearbyMineralFinderService(), null);
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                var recipe = context.RecipesList.AsEnumerable().FirstOrDefault(r => r.Name == names[1]);
                var recipeId = recipe?.Id ?? RecipeId.EmptyRecipeId;
                var data = loaderFactory.CreateFromMineralReferenceDatabase().LoadRecipeAndComputeVariations(context, recipeId, config);
                foreach (var warning in data.ValidationWarnings ?? Enumerable.Empty<string>())
                {
                    Console.WriteLine($"warning: {warning}");
                }

                if (data.ValidationError != null)
                {
                    Console.WriteLine($"not loaded: {data.ValidationError}");
                    return 1;
                }

                Console.WriteLine($"recipe {data.RecipeName}: {data.MineralDatabaseVariations.Count} mineral variations, {data.SolidSolutions.Count} solid solutions, {data.ElementSpectra.Count} element references");
                foreach (var variation in data.MineralDatabaseVariations)
                {
                    Console.WriteLine($"  {variation}");
                }
            }

            return 0;
        }

        [Verb("recipe-select", "REFDB [SEM DETECTOR KV] [--cx]  list the recipes valid for each SEM configuration with element references (RecipeValidator), then show the recipe selection for the configuration (a window: needs DISPLAY) and print the choice")]
        static int RecipeSelect(string[] args)
        {
            var names = args.Where(a => a != "--cx").ToArray();
            var config = names.Length >= 4
                ? new SystemConfiguration(names[1], names[2], double.Parse(names[3], CultureInfo.InvariantCulture))
                : new SystemConfiguration("Teneo", "XFlash 6 Series", 15);

            VerbsDatabase.UseSQLite();
            var factory = new MineralReferenceDbContextFactory(Path.GetFullPath(names[0]), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            new XRayDbContextWarmup(factory).Initialize();
            var mineralService = new MineralService(new NearbyMineralFinderService());
            var validator = new RecipeValidator(factory,
                new MineralReferenceDataLoaderFactory(new ElementSpectraService(), mineralService.MineralCalculationService, new NearbyMineralFinderService(), null), null);

            foreach (var entry in validator.GetValidRecipesForAllSemConfigurations())
            {
                Console.WriteLine($"{entry.Key.SemType} / {entry.Key.XrayDetector} / {entry.Key.BeamVoltageKV.ToString(CultureInfo.InvariantCulture)} kV: {string.Join(", ", entry.Value.Select(r => r.Name))}");
            }

            var choice = validator.GetRecipeFromUserSelection<System.Windows.Forms.IWin32Window>(config, names[0],
                args.Contains("--cx") ? TileSet.MeasurementModes.CX : TileSet.MeasurementModes.Grid, false);
            Console.WriteLine(choice == null ? "no recipe selected" : $"selected recipe {choice.Item1.AsGuid}, include edge particles {choice.Item2}");
            return choice == null ? 1 : 0;
        }
    }
}
