/*
 * A particle is represented solely by its array of image layers.
 */
namespace Welteren.BulkInsert
{
    public class Particle
    {
        public ImageLayer[] ImageLayers { get; set; }
    }
}
