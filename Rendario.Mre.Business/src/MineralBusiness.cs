using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Mre.Business.Factory;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The minerals of the database. A mineral takes its name from its Dana variety category,
    /// which MineralGroupingBusiness.CreateDanaVariety links to it.
    /// </summary>
    public class MineralBusiness
    {
        private readonly IMreDbContext _context;
        private readonly IContextProvider _contextProvider;

        public MineralBusiness(IMreDbContext context, IContextProvider contextProvider)
        {
            _context = context;
            _contextProvider = contextProvider;
        }

        /// <summary>
        /// Stored and newly added minerals, without those marked for deletion, by position. The
        /// reserved Unclassified and Unmeasured minerals (added by the migrations) are not
        /// reference minerals and are left out.
        /// </summary>
        public List<Mineral> GetAll()
        {
            _context.MineralsList.Load();
            return _context.MineralsList.Local
                .Where(m => m.Id != MineralId.Unclassified && m.Id != MineralId.Unmeasured)
                .OrderBy(m => m.Position).ToList();
        }

        /// <summary>
        /// Adds a mineral after the last one; it has no name until a variety is created for it.
        /// </summary>
        public Mineral CreateMineral()
        {
            var minerals = GetAll();
            var mineral = new Mineral { Position = minerals.Any() ? minerals.Max(m => m.Position) + 1 : 0 };
            return _context.MineralsList.Add(mineral);
        }
    }
}
