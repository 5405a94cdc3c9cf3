using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.LogicMigrations
{
    /// <summary>
    /// Goes through and removes any spaces from the Names of every mineral.
    /// </summary>
    public class MineralNameSpaceRemover
    {
        #region Fields

        private readonly IXRayDbContext _dbContext;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructs an object for removing spaces from mineral names.
        /// </summary>
        /// <param name="dbContext">A database context.</param>
        public MineralNameSpaceRemover(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Goes through and removes any spaces from the names of minerals.
        /// </summary>
        public void RemoveSpacesFromNames()
        {
            using (var transaction = _dbContext.OpenConnectionAndBeginTransaction())
            {
                // Nothing is saved or committed when no name changed, so the transaction is
                // disposed without committing and a second run writes nothing.
                if (FixSolidSolutionNames(_dbContext))
                {
                    _dbContext.SaveChanges();
                    transaction.Commit();
                }
            }
        }

        #endregion Methods

        #region Private methods

        private static bool FixSolidSolutionNames(IXRayDbContext dbContext)
        {
            bool needsUpdate = false;

            // The whole list is loaded before filtering, so the space test runs in memory on every
            // solid solution; a null Name would throw here.
            var badNameSolutions = dbContext.SolidSolutionsList.ToList().Where(ss => ss.Name.StartsWith(" ") || ss.Name.EndsWith(" ")).ToList();
            foreach (var badNameSolution in badNameSolutions)
            {
                // Trim removes all leading and trailing whitespace, not only single spaces, while
                // inner spaces are kept.
                badNameSolution.Name = badNameSolution.Name.Trim();
                needsUpdate = true;
            }

            // True when at least one name was trimmed, which is what triggers the save and commit.
            return needsUpdate;
        }

        #endregion Private methods
    }
}
