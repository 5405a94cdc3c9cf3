/*
 * Describes one image layer of a particle: its kind (textural, mineral or elemental), name,
 * identifier and a two-dimensional grid of float intensities.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace Welteren.BulkInsert
{
    public class ImageLayer
    {
        public ImageTypeEnum ImageType { get; set; }

        public string LayerName { get; set; }

        public SolidSolutionCompositionalRangeId LayerId { get; set; }

        public float[,] Intensities { get; set; }
        public enum ImageTypeEnum
        {
            Textural,
            Mineral,
            Elemental,
        }
    }
}
