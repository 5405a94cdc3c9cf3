/*
 * Reads recipe-related data from the X-ray database context. GetCompositionalRangesForRecipe loads
 * every compositional range with its solid solution definition. It then keeps the ranges whose
 * definition is accepted by GetSolidSolutionCompositionalRangeDefinition. That method collects the
 * minerals named by the recipe's rule sets and accepts a definition only when all of its mineral
 * vertices are among them. A null recipe id yields every range from the first method but an empty
 * dictionary from the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using System.Data.Entity;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common
{
    public class RecipeLoaderFactory
    {

        private readonly IXRayDbContext _context;

        public RecipeLoaderFactory(IXRayDbContext context)
        {
            _context = context;
        }


        public List<RecipeId> GetClassifiedRecipeId()
        {
            // All tile sets are loaded into memory before projecting, giving one entry per tile
            // set with duplicates kept.
            return _context.TileSets.ToList().Select(ts => ts.ClassifiedRecipeId).ToList();
        }
    
        public  Dictionary<Guid, CompositionalRange> GetCompositionalRangesForRecipe(RecipeId id)
        {

            var allRange = new Dictionary<Guid, CompositionalRange>();

            #region LoadRange


            // Include eager-loads the definition and its solid solution, so callers can read them
            // from the returned ranges without further loading.
            var all = _context.CompositionalRanges.Include(cr => cr.SolidSolutionCompositionalRangeDefinition)
                                                  .Include(cr => cr.SolidSolutionCompositionalRangeDefinition.SolidSolution)
                                                  .ToList();

            if (id == null)
            {
                // if the recipe is not defined then just return the whole range.
                return all.ToDictionary(cr => cr.Id, cr => cr);

            }

            // otherwise just return the compositional range that fall within the defined recipe


          var mineralsInRecipe = GetSolidSolutionCompositionalRangeDefinition(id);

            foreach (var range in all)
            {
                // The filter matches on the range's definition id, which is the key of the
                // dictionary returned for the recipe.
                if (mineralsInRecipe.ContainsKey(range.SolidSolutionCompositionalRangeDefinitionId))
                {
                    allRange.Add(range.Id, range);
                }
            }

            #endregion

            return allRange;

        }

        public  Dictionary<Guid, SolidSolutionCompositionalRangeDefinition> GetSolidSolutionCompositionalRangeDefinition(RecipeId id)
        {
            // find the minerals for the recipe.
            // then find all the  sss that are entirely composed of minerals for the recipe.

            var solidSolutionCompositionalRanges = new Dictionary<Guid, SolidSolutionCompositionalRangeDefinition>();

            if (id == null)
            {
                return solidSolutionCompositionalRanges;
            }



            #region MineralsForRecipe


            // Each rule set whose RecipeId equals the recipe's Guid contributes its mineral's
            // Guid.
            var mineralGuidsInRecipe = _context.RuleSetsList.Include(rs => rs.Mineral).Where(rs => rs.RecipeId == id.AsGuid).Select(rs => rs.Mineral.Guid).ToList();

            var mineralsInRecipe = new HashSet<MineralId>(mineralGuidsInRecipe.Select(g => MineralIdAdapter.CreateMineralId(g)).ToList());

            #endregion

            #region SolidSolutions

            foreach (var sss in _context.SolidSolutionCompositionalRangeList.ToList())
            {

       
                // All returns true for an empty sequence, so a definition with no mineral vertices
                // is accepted for any non-null recipe. Each vertex is wrapped as a MineralId and
                // looked up through the HashSet's equality.
                if (sss.MineralVertices.Select(g => MineralIdAdapter.CreateMineralId(g)).ToList().All(mineralsInRecipe.Contains))
                {
                    solidSolutionCompositionalRanges.Add(sss.Id, sss);
                }
            }
            #endregion
            return solidSolutionCompositionalRanges;

        }

        /// <summary>
        /// Wraps a raw Guid as the id source a MineralId is built from.
        /// </summary>
        private class MineralIdAdapter : MineralId.IIdSource
        {
            public static MineralId CreateMineralId(Guid guid)
            {
                return new MineralId(new MineralIdAdapter() { Guid = guid });
            }

            public Guid Guid { get; set; }

        }
    }
}
