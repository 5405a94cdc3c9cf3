/*
 * Offers the user a choice of mineral classification recipes, read from a mineral reference
 * database, for a given SEM configuration. One public method maps each distinct SEM configuration
 * that has element reference spectra to the recipe list. The other shows a modal recipe selection
 * dialog, moving onto the owner's UI thread when needed. Before showing that dialog it checks that
 * reference spectra exist for the measurement configuration, and shows an error dialog if they do
 * not. Every database read opens its own read-only context from the injected factory and disposes
 * it before returning.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Forms;

namespace WelterenMineralModel.RecipeHelpers
{
    public class RecipeValidator : IRecipeValidator
    {
        private readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;
        private readonly IWinFormColourTheme _colourTheme;
        /// <summary>
        /// Source of every database context used here; each method asks it for a new read-only
        /// connection.
        /// </summary>
        private readonly IMineralReferenceDbContextFactory _contextFactory;

        public RecipeValidator(IMineralReferenceDbContextFactory contextFactory, IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory, IWinFormColourTheme colourTheme)
        {
            _contextFactory = contextFactory;
            _mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
            _colourTheme = colourTheme;
        }

        /// <summary>
        /// Keys are ordered by SEM model and X-ray detector model (case-insensitive), then by beam
        /// voltage. Every key maps to the same List instance holding all recipes, so recipes are
        /// not filtered per configuration, and changing one value list changes them all.
        /// </summary>
        public Dictionary<ISemConfiguration, List<Recipe>> GetValidRecipesForAllSemConfigurations()
        {
            using (var connection = _contextFactory.Connect(DbConnectMode.ReadOnly, out var dbConnection))
            using (dbConnection)
            {
                // True only when this method opened the connection itself, so that it closes only
                // a connection it opened.
                var keepOpen = false;
                if (dbConnection.State == System.Data.ConnectionState.Closed)
                {
                    keepOpen = true;
                    dbConnection.Open();
                }


                //semconfigs that have references
                var semConfigsWithReferences = connection.ElementReferenceSpectra.Select(e => new {e.SystemConfig}).ToList();

                // Duplicate configurations are removed using the equality defined by the
                // SystemConfig type.
                var distinct = semConfigsWithReferences.Select(x => x.SystemConfig).Distinct(); 
                var inOrder = distinct.OrderBy(x => x.SEMModel, StringComparer.InvariantCultureIgnoreCase)
                                      .ThenBy(x => x.XRayDetectorModel, StringComparer.InvariantCultureIgnoreCase)
                                      .ThenBy(x => x.BeamVoltageKeV).ToList();

                var recipes = connection.RecipesList.ToList();

                var result = inOrder.ToDictionary(c => c as ISemConfiguration, c => recipes);

                // Closes the connection only if it was opened above; the enclosing using also
                // disposes it.
                if (keepOpen) dbConnection.Close();

                return result;
            }

        }


        //returns true if references have already been collected for a specific measurement sem configuration
        private bool AreReferencesAvailable(ISemConfiguration measurementSemConfiguration)
        {
            using (var connection = _contextFactory.Connect(DbConnectMode.ReadOnly))
            {
                // Loads every reference spectrum into memory and compares each one's system
                // configuration with IsIdenticalTo; an empty table gives false.
                return connection.ElementReferenceSpectra.ToList().Where(e => ((ISemConfiguration)((XRaySpectrum) e).SystemConfig).IsIdenticalTo(measurementSemConfiguration)).Any();

            }
        }


        /// <summary>
        /// Returns the chosen recipe id and the edge-particle choice, or null when no reference
        /// spectra exist or the dialog is not confirmed with OK.
        /// </summary>
        public Tuple<RecipeId, bool> GetRecipeFromUserSelection<T>(ISemConfiguration measurementSemConfiguration, string displayName, TileSet.MeasurementModes measurementMode,bool includeEdgeParticles, IInvokableComponent<T> owner = null) where T: IWin32Window
        {
            // When called off the owner's UI thread, the method calls itself again through Invoke;
            // the nested call then sees InvokeRequired as false and builds the dialogs on the UI
            // thread.
            if (owner != null && owner.InvokeRequired)
            {
                Tuple<RecipeId, bool> recipeSelection = null;

                owner.Invoke((MethodInvoker)(() => { 
                    recipeSelection = GetRecipeFromUserSelection(measurementSemConfiguration, displayName, measurementMode, includeEdgeParticles, owner);
                }));

                // Invoke blocks until the delegate finishes, so recipeSelection is already
                // assigned here.
                return recipeSelection;
            } 
            //if there are no references display a warning dialog, no need to show the selection dialog
            if (!AreReferencesAvailable(measurementSemConfiguration))
            {
                ShowNoRecipesDialog(measurementSemConfiguration, owner);
                return null;
            }


            // Rows come back sorted by lowercased recipe name. The dialog is given the property
            // names DisplayText and Id of RecipeSelection.
            var minerals = LoadAllRecipes();
            //go with defaults for CX
            using (var mineralDialog = new StringSelectionDialog<RecipeSelection>(_colourTheme, minerals, "DisplayText", "Id", a=> String.Empty, includeEdgeParticles, measurementMode == (TileSet.MeasurementModes.CX))) 
            {
                mineralDialog.Name = "NanominNanominIdentifiersRecipeSelectionDialog";
                mineralDialog.Text = "Please select a recipe for classification for " + displayName;
                mineralDialog.StartPosition = FormStartPosition.CenterParent;
                DialogResult selectionresult;
                // The dialog is parented to owner.Owner when there is one, so that CenterParent
                // centres it on that window.
                if (owner != null && owner.Owner != null)
                {
                    selectionresult = mineralDialog.ShowDialog(owner.Owner);
                }
                else
                {
                    selectionresult = mineralDialog.ShowDialog();
                }

                if (selectionresult == DialogResult.OK)
                {
                    // The dialog's checkbox state replaces the caller's includeEdgeParticles, so
                    // the returned flag may differ from the argument.
                    includeEdgeParticles = mineralDialog.IncludeEdgeParticleSelection;
                    return new Tuple<RecipeId, bool>(mineralDialog.SelectedElement.Id, includeEdgeParticles);
                }
             }

            // Cancel and any other dialog result also give null, the same as the no-references
            // case, so callers cannot tell these apart.
            return null;
        }

        private void ShowNoRecipesDialog<T>(ISemConfiguration measurementSemConfiguration, IInvokableComponent<T> owner) where T : IWin32Window
        {
            // The error list is empty. The message names the configuration's SEM type, X-ray
            // detector and beam voltage.
            using (var dialog = new ErrorListDialog("Unable to classify dataset", $"No valid recipes found for this system configuration:{Environment.NewLine}{measurementSemConfiguration.SemType}, {measurementSemConfiguration.XrayDetector}, {measurementSemConfiguration.BeamVoltageKV}keV", new List<Tuple<string, string>>(), _colourTheme) { Width = 600, StartPosition = FormStartPosition.CenterParent })
            {
                if (owner != null && owner.Owner != null) 
                {
                    dialog.ShowDialog(owner.Owner);
                }
                else 
                { 
                    dialog.ShowDialog();
                }
            }
        }

        /// <summary>
        /// One row in the selection dialog, holding a recipe id, a multi-line summary text and a
        /// shared icon.
        /// </summary>
        class RecipeSelection 
        {
            /// <summary>
            /// The icon is read from the embedded PNG resource on first use. It is then shared by
            /// every row instead of being decoded once per recipe.
            /// </summary>
            private static Lazy<Image> RecipeImage = new Lazy<Image>(() => LoadRecipeImage());
            private static Image LoadRecipeImage()
            {
                var mineralImageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelterenMineralModel.Resources.recipeicon.png");
                var recipeImage = new Bitmap(mineralImageStream);
                return recipeImage;
            }

            public RecipeSelection(RecipeId id, string name, int mineralCount, int mineralsPerPixel, bool globalMineralListEnabled, bool containsPorosity) 
            {
                Id = id;
                var globalMineralListInformationString = $"Global Mineral List Reduction: {globalMineralListEnabled}";
                var porosityString = containsPorosity ? " (includes porosity)" : string.Empty;
                // Example: name "Basalt", 12 minerals, porosity true, 3 per pixel, reduction false
                // gives "Basalt\n12 Minerals (includes porosity)\n3 minerals per pixel\nGlobal
                // Mineral List Reduction: False".
                DisplayText = $"{name}\n{mineralCount} Minerals{porosityString}\n{mineralsPerPixel} minerals per pixel\n{globalMineralListInformationString}";
                RecipeIcon = RecipeImage.Value;
            }

            public Image RecipeIcon { get; private set; }

            public string DisplayText { get; private set; }

            /// <summary>
            /// Hidden from property-browsing UI, so only the icon and text are shown as columns.
            /// </summary>
            [System.ComponentModel.Browsable(false)]
            public RecipeId Id { get; private set; }

        }

        private List<RecipeSelection> LoadAllRecipes()
        {
            var recipeSelectionElements = new List<RecipeSelection>();
            using (var connection = _contextFactory.Connect(DbConnectMode.ReadOnly))
            {
                IQueryable<Recipe> recipeQueryable = connection.RecipesList;

                // Only for an XRayDbContext, rule sets and their mineral, category, level and
                // grouping chain are loaded eagerly, without change tracking, in the same query.
                if (connection is XRayDbContext)
                {
                    recipeQueryable = recipeQueryable.AsNoTracking()
                                                     .Include(r => r.RuleSets)
                                                     .Include(r => r.RuleSets.Select(m => m.Mineral))
                                                     .Include(r => r.RuleSets.Select(m => m.Mineral.ListCategories))
                                                     .Include(r => r.RuleSets.Select(m => m.Mineral.ListCategories.Select(c => c.Level)))
                                                     .Include(r => r.RuleSets.Select(m => m.Mineral.ListCategories.Select(n => n.Level.MineralGrouping)));
                    
                }

                // Sorting happens in memory after the query runs, comparing lowercased names.
                var recipes = recipeQueryable.ToList().OrderBy(r => r.Name.ToLower()).ToList();
                var solidSolutionsList = connection.SolidSolutionsList.ToList();

                foreach (var recipe in recipes)
                {
                    var id = recipe.Id;
                    var name = recipe.Name;
                    // The "Minerals" number shown is the count of solid solutions the recipe
                    // matches in the full solid-solution list, not the count of its rule sets.
                    var recipeSolidSolutionCount = recipe.GetRecipeSolidSolutions(solidSolutionsList).Count();
                    var mineralPerPixel = recipe.MineralsPerPixel;
                    var globalMineralListEnablled = recipe.GlobalMineralListReduction;
                    // The recipe counts as including porosity when any rule set refers to the
                    // porosity mineral id.
                    var containsPorosity = recipe.RuleSets.Any(o => o.MineralId == BusinessConstants.PorosityMineralId);
                    var recipeSelectionElement = new RecipeSelection(id, name, recipeSolidSolutionCount, mineralPerPixel, globalMineralListEnablled, containsPorosity);
                    recipeSelectionElements.Add(recipeSelectionElement);

                }
            }

            // The list is empty when the database holds no recipes; the dialog is still shown in
            // that case.
            return recipeSelectionElements;

        }

    }
}
