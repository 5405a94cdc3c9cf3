using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using System;
using System.Data.Entity;
using System.Linq;

namespace WelterenMineralModel
{
    /// <summary>
    /// Removes leading and trailing spaces from solid solution names
    /// </summary>
    public class MineralNameSpaceRemover
    {
        // The world database instance
        private readonly IXRayDbContext _dbContext;

        /// <summary>
        /// Create a new instance
        /// </summary>
        /// <param name="dbContext">The database entity context</param>
        public MineralNameSpaceRemover(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Remove any spaces from the record names
        /// </summary>
        public void RemoveSpacesFromNames()
        {
            using (var transaction = _dbContext.OpenConnectionAndBeginTransaction())
            {
                // Save and commit happen only when a name changed; otherwise the transaction is
                // disposed uncommitted.
                if (FixSolidSolutionNames(_dbContext))
                {
                    _dbContext.SaveChanges();
                    transaction.Commit();
                }
            }
        }

        #region Implementation

        /// <summary>
        /// Returns true when at least one name was trimmed; the entities are modified but not yet
        /// saved.
        /// </summary>
        private static bool FixSolidSolutionNames(IXRayDbContext dbContext)
        {
            bool modified = false;
            // The whole table is loaded before filtering, so the name test runs in memory; a null
            // Name would throw here.
            var problems = dbContext.SolidSolutionsList.ToList().Where(ss => ss.Name.StartsWith(" ") || ss.Name.EndsWith(" "));
            
            // Materialised first so that editing Name cannot disturb the lazy Where over the same
            // records.
            foreach (var solidSolution in problems.ToList())
            {
                solidSolution.Name = solidSolution.Name.Trim();
                modified = true;
            }
            return modified;
        }

        #endregion Implementation
    }
}
