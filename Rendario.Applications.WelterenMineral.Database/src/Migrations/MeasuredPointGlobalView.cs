using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The measured points' positions in the stitched measurement (their tile's bounds, AcquisitionTile, plus their
    /// position within the tile), which the classification of chosen regions selects its points by (MeasuredPointBuilder).
    /// </summary>
    [Migration(202103011417)]
    public class MeasuredPointGlobalView : MreMigration
    {
        public override void Up()
        {
            Execute.Sql(@"CREATE VIEW MeasuredPointGlobalView AS
    SELECT mp.Id AS MeasuredPointId, t.BoundsX + mp.PositionX AS GlobalX, t.BoundsY + mp.PositionY AS GlobalY
    FROM MeasuredPoints mp
    JOIN AcquisitionTile t ON t.TileSetId = mp.TileSetId AND t.TileIdX = mp.TileX AND t.TileIdY = mp.TileY");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
