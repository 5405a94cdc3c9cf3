/*
 * Creates a new SecondaryListFactoryDemo around the given database context on each call.
 */
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Reporting.SecondaryLists
{
    public class DemonstrationSecondaryListFactoryFactory : IDemonstrationSecondaryListFactoryFactory
    {
        public IDemonstrationSecondaryListFactory Create(IXRayDbContext context)
        {
            return new SecondaryListFactoryDemo(context);
        }
    }
}
