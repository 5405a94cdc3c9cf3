/*
 * Creates a composite index on Particles led by TileSetId, so lookups that fix a tile set and then
 * filter on region bounds can use it.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201910230722)]
    public class ParticleIndex : MreMigration
    {
        public override void Up()
        {
            Execute.Sql("CREATE INDEX particlelookup ON Particles(TileSetId, RegionBounds_MinX, RegionBounds_MinY, RegionBounds_MaxX, RegionBounds_MaxY)");
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
