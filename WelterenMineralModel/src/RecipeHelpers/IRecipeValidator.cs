using System.Collections.Generic;
using System.Windows.Forms;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.RecipeHelpers
{
    /// <summary>
    /// An interface allowing the user to select an appropriate compatible Recipe on which to base new measurements.
    /// </summary>
    public interface IRecipeValidator
    {
        /// <summary>
        /// Allows user to select from among the Recipes that are considered compatible with the specified measurement Mode, calculation, and 
        /// includeEdgeParticles setting. Selection is restricted to Recipes compatible with the individal Instrument specified: SEM, Analyzer/Detector
        /// or Microscope, as well as Microscope Mode.
        /// </summary>
        /// <typeparam name="T">Required by IInvokableComponent. T : IWin32Window -- i.e. requires that the owner be a control, e.g., ManualMeasureUI.</typeparam>
        /// <param name="measurementSemConfiguration">SEM Configuration for the sample being measured.</param>
        /// <param name="displayName">Human-readable recipe identifying string.</param>
        /// <param name="measurementMode">Nanomineral supported Measurement Mode imposing critical requirements.</param>
        /// <param name="includeEdgeParticles">Indicate whether edge particles are to be retained for further particle analysis.</param>
        /// <param name="owner">Used to provide a context for display.</param>
        /// <returns>Tuple(RecipeId, bool) where RecipeId is the selected Recipe id, and the bool  indicates whether the selected recipe is 
        /// incompatible with or different from the ClassifiedResult Recipe used to classify the sample.</returns>
        System.Tuple<RecipeId, bool> GetRecipeFromUserSelection<T>(
            ISemConfiguration measurementSemConfiguration,
            string displayName,
            TileSet.MeasurementModes measurementMode,
            bool includeEdgeParticles,
            IInvokableComponent<T> owner = null) where T : IWin32Window;

        /// <summary>
        /// Returns the Recipes considered valid for each SEM Configuration, keyed by configuration.
        /// Each list holds the candidates a user could pick from for measurements made under that
        /// configuration.
        /// </summary>
        Dictionary<ISemConfiguration, List<Recipe>> GetValidRecipesForAllSemConfigurations();
    }
}
