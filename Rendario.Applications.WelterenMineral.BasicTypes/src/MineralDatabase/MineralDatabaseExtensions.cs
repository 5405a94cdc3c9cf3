/*
 * Looks up a compositional range id by the raw Guid of its compositional range, scanning the
 * database's keys in order. The first match wins, and no match yields the type's default value.
 */
using System;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public static class MineralDatabaseExtensions
    {
        public static SolidSolutionCompositionalRangeId FindCompositionalRangeFromRawGuid(this IMineralDatabase mineralDatabase, Guid rawSolidSolutionCompositionalRangeGuid)
        {
            return mineralDatabase.CompositionalRangesById.Keys.FirstOrDefault(o => o.CompositionalRange.Id == rawSolidSolutionCompositionalRangeGuid);
        }
    }
}
