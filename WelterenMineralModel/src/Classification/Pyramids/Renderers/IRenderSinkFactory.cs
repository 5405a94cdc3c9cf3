/*
 * Builds a render sink that is bound to one images folder.
 */
namespace WelterenMineralModel.Classification.Pyramids.Renderers
{
    public interface IRenderSinkFactory
    {
        IRenderSink Create(string imagesFolder);
    }
}
