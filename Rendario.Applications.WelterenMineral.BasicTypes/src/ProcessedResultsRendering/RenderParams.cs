/*
 * Holds a source rectangle, a Graphics surface and a destination rectangle, all fixed by the
 * constructor because their setters are private.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering
{
    using System.Drawing;

    public class RenderParams
    {
        public Rectangle SourceArea { get; private set; }
        public Graphics Graphics { get; private set; }
        public Rectangle DestinationArea { get; private set; }

        public RenderParams(Rectangle sourceArea, Graphics graphics, Rectangle destinationArea)
        {
            this.Graphics = graphics;
            this.SourceArea = sourceArea;
            this.DestinationArea = destinationArea;
        }
    }
}
