/*
 * Declares how one recipe, named by RecipeId, is loaded from an IMreDbContext into
 * IMineralReferenceData for a given SEM configuration.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Applications.WelterenMineral.Database.MineralReferenceData
{
    public interface IMineralReferenceDataLoader
    {
        IMineralReferenceData LoadRecipeAndComputeVariations(IMreDbContext databaseContext, RecipeId recipeId, ISemConfiguration semConfiguration);
    }
}
