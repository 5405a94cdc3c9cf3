/*
 * A factory of factories binds a demonstration secondary-list factory to an IXRayDbContext. That
 * factory then saves a CuSulphide secondary list for a recipe id into the context and returns the
 * SecondaryList.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Reporting.SecondaryLists
{
    public interface IDemonstrationSecondaryListFactoryFactory
    {
        IDemonstrationSecondaryListFactory Create(IXRayDbContext context);
    }

    public interface IDemonstrationSecondaryListFactory
    {
        SecondaryList SaveCuSulphideSecondaryListToContext(RecipeId id, ISecondaryListReportingGroupDefinition secondaryListDefinitions, IMineralDatabase mineralDatabase);
    }
}
