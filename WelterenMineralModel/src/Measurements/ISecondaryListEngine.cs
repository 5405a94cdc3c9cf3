using System.Data;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// Writes secondary list entries through a supplied context and transaction.
    /// </summary>
    public interface ISecondaryListEngine
    {
        /// <summary>
        /// Takes the caller's transaction, so clearing and recreating lists can share one
        /// transaction and commit or roll back together.
        /// </summary>
        void ClearSecondaryListEntries(IXRayDbContext context, IDbTransaction transaction);

        /// <summary>
        /// Create both dedicated lists and CSVs.
        /// </summary>
        /// <param name="context">connection to the database to write the entries to</param>
        /// <param name="transaction">transaction in which to write the entries</param>
        /// <param name="recipeId">the mineral recipe to use to create the list.</param>
        /// <param name="csvFilename">path to write the file to, or null to indicate not to output a file</param>
        /// <param name="throwOnMissingMinerals">if true, throws an exception if a mineral named in a recipe does not exist in the mineral database</param>
        string CreateAllSecondaryLists(IXRayDbContext context, IDbTransaction transaction, RecipeId recipeId, IMineralDatabase mineralDatabase, string csvFilename = null, bool throwOnMissingMinerals = false);
    }
}
