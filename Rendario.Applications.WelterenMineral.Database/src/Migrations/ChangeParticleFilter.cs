/*
 * Replaces the ParticleFilter view with one that gives, for each particle and mineral, the
 * mineral's pixel area and a weight. The weight is that area times the density recorded for the
 * same compositional range and tile set.
 */
using System;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [FluentMigrator.MigrationAttribute(202004151713)]
    public class ChangeParticleFilter : MreMigration
    {
        public override void Up()
        {
            var dropView = "DROP VIEW ParticleFilter";

            // The view is dropped and then created again because SQLite cannot change a view in
            // place; DROP VIEW fails if ParticleFilter does not exist.
            Execute.Sql(dropView);

            // For example, PixelArea 120 with Density 2.5 gives MinParticleWeight 300.
            var createView = @"CREATE VIEW ParticleFilter AS  
               SELECT    mmr.TileSetId, mmr.compositionalrangeid AS MineralId, Grains.ParticleId AS ParticleId,  
                         mmr.PixelArea AS MinParticleArea,  
                        (mmr.PixelArea * sumspectra.Density) AS MinParticleWeight  
                FROM modalminrecords mmr                
                JOIN grains ON grains.Id = mmr.GrainId  
                JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId  and sumspectra.Tileset_Id = mmr.TileSetId 
                GROUP BY ParticleId, MineralID
                ORDER BY ParticleId";

            Execute.Sql(createView);
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
