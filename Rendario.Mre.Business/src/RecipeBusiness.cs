using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Mre.Business.Factory;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The recipes of the database.
    /// </summary>
    public class RecipeBusiness
    {
        private readonly IMreDbContext _context;
        private readonly IContextProvider _contextProvider;

        public RecipeBusiness(IMreDbContext context, IContextProvider contextProvider)
        {
            _context = context;
            _contextProvider = contextProvider;
        }

        /// <summary>
        /// Stored and newly added recipes, without those marked for deletion, by name.
        /// </summary>
        public List<Recipe> GetAll()
        {
            _context.RecipesList.Load();
            return _context.RecipesList.Local.OrderBy(r => r.Name).ToList();
        }
    }
}
