/*
 * Contract for rendering a count rate pyramid, with all of its inputs bundled into one parameter
 * object.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;

namespace WelterenMineralModel.Classification.Pyramids.Renderers
{
    public interface ICountRateRenderer
    {
        void RenderCountRatePyramid(RenderCountRateParams param);
    }
}
