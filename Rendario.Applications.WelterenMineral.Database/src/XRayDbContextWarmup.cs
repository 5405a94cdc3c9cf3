/*
 * Migrates the mineral reference database to the latest version, then opens a read-only context
 * and reads the first recipe, discarding it, so one query runs through the context before later
 * use.
 */
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class XRayDbContextWarmup
    {
        private readonly IMineralReferenceDbContextFactory _dbContextFactory;

        public XRayDbContextWarmup(IMineralReferenceDbContextFactory dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        public void Initialize()
        {
            _dbContextFactory.MigrateToLatest();
            using (var xrayDb = _dbContextFactory.Connect(DbConnectMode.ReadOnly))
            {
                xrayDb.RecipesList.FirstOrDefault();
            }
        }
    }
}
