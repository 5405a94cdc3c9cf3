/*
 * Contract for rendering a single pyramid from basic pyramid parameters.
 */
namespace WelterenMineralModel.Classification.Pyramids.Renderers
{
    public interface IRenderer
    {
        void RenderPyramid(BasicPyramidParams param);
    }
}
