/*
 * Creates raw pyramid accessors from pyramid info; each accessor is disposable, so whoever
 * receives it should dispose it.
 */
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess
{
    public interface IRawPyramidAccessFactory
    {
        IRawPyramidAccess Create(IPyramidInfo pyramidInfo);
    }
}
