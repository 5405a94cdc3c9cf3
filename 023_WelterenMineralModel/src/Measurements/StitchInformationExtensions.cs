using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.Database
{
    public static class StitchInformationExtensions
    {
        /// <summary>
        /// The stitch layout stored with the tile set; null when the tile set holds none.
        /// </summary>
        public static StitchInformation GetStitchInformation(this IXRayDbContext context, TileSet tileSet)
        {
            return tileSet.StitchInformation;
        }
    }
}
