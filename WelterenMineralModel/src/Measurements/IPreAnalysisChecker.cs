using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// Checks whether the hardware can continue with an analysis. 
    /// </summary>
    public interface IPreAnalysisChecker
    {
        /// <summary>
        /// Performa the pre-flight checks.
        /// </summary>
        /// <param name="dataFolder">folder that will be used to log errors</param>
        /// <param name="recipeId">the recipe</param>
        void Check(string dataFolder, RecipeId recipeId, ISemConfiguration measurementSemConfiguration);
    }
}
