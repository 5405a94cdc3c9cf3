/*
 * Contract for rendering mineral pyramids, with all of their inputs bundled into one parameter
 * object.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.Classification.Pyramids.Renderers
{
    public interface IMineralRenderer
    {
        void RenderMineralPyramids(RenderMineralPyramidParams param);
    }
}
