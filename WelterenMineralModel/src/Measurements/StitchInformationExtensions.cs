using System.Drawing;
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

        /// <summary>
        /// Stores the stitch layout with the tile set, and each tile's bounds with the parts of it that no earlier tile
        /// covers (AcquisitionTile, AcquisitionTilePartVisible).
        /// </summary>
        public static void SetStitchInformation(this IXRayDbContext context, TileSet tileSet, StitchInformation stitchInformation)
        {
            tileSet.StitchInformation = stitchInformation;
            foreach (var tile in stitchInformation.Tiles)
            {
                var acquisitionTile = new AcquisitionTile(tileSet.Id, tile.TileId, tile.Region);
                context.AcquisitionTiles.Add(acquisitionTile);

                var visibleRegion = stitchInformation.TilesById[tile.TileId].GetVisibleRegion(new Rectangle(Point.Empty, tile.Region.Size));
                foreach (var area in visibleRegion.IncludedAreas)
                {
                    context.AcquisitionTilePartsVisible.Add(new AcquisitionTilePartVisible(acquisitionTile.Id, new Rectangle(area.Location, new Size(area.Width, area.Height))));
                }
            }
            context.SaveChanges();
        }
    }
}
