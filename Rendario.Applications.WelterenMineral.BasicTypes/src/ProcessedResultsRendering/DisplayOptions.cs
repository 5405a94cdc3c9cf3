/*
 * Abstract base that holds texture display options, set once by the subclass constructor.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering
{
    public abstract class DisplayOptions
    {
        public TextureDisplayOptions TextureDisplayOptions { get; private set; }

        protected DisplayOptions(
            TextureDisplayOptions textureDisplayOptions
            )
        {
            this.TextureDisplayOptions = textureDisplayOptions;
        }
    }
}
