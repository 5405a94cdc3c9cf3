using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The solid solutions (series of end-member minerals) of the database.
    /// </summary>
    public class SolidSolutionBusiness : ISolidSolutionBusiness
    {
        private readonly IMreDbContext _context;

        public SolidSolutionBusiness(IMreDbContext context)
        {
            _context = context;
        }

        public List<SolidSolution> GetAll()
        {
            _context.SolidSolutionsList.Load();
            return _context.SolidSolutionsList.Local.OrderBy(s => s.Name).ToList();
        }

        /// <summary>
        /// Adds the solid solution; its links to the end-member minerals are stored with it, and, as
        /// the reference data's solid solutions have, a compositional range definition of no recipe
        /// holding its full range in its Dana group's colour of the palette (what classification uses).
        /// </summary>
        public SolidSolution CreateSolidSolution(SolidSolution solidSol, Palette palette)
        {
            var definition = new SolidSolutionCompositionalRangeDefinition(solidSol);
            definition.CompositionalRanges.Add(new CompositionalRange(definition, "All", solidSol.Category.GetColor(palette), true));
            _context.SolidSolutionCompositionalRangeList.Add(definition);
            return _context.SolidSolutionsList.Add(solidSol);
        }

        /// <summary>
        /// Its links to the end-member minerals are deleted with it.
        /// </summary>
        public void DeleteSolidSolution(SolidSolution solidSolution)
        {
            _context.SolidSolutionsList.Remove(solidSolution);
        }

        /// <summary>
        /// Changes to a solid solution read from this context are tracked already; one from
        /// elsewhere is attached, so the changes made to it from then on are saved.
        /// </summary>
        public void UpdateSolidSolution(SolidSolution solidSolution, Palette palette)
        {
            // Attaching a tracked one would set it unchanged, dropping the edits made to it.
            if (!_context.SolidSolutionsList.Local.Contains(solidSolution))
            {
                _context.SolidSolutionsList.Attach(solidSolution);
            }
        }

        public bool NameExists(string solidSolutionName)
        {
            return GetAll().Any(s => string.Equals(s.Name, solidSolutionName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
