/*
 * Rebuilds the reporting views so that every join to SumSpectrumMetadata matches on tile set as
 * well as compositional range, which lets each record use the density row for its own tile set.
 * Each existing view is dropped and then created again with its new definition. One further view,
 * MineralParticleLiberation, is added on top of ColorModalParticleMass. Weights throughout are
 * pixel area times density, summed where a view groups. The migration is one-way.
 */
using FluentMigrator;
using System;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202001171526)]
    public class ReportDatabaseView : MreMigration
    {
        public override void Up()
        {
            // must drop the views that will be tied to this table or it fails.
            Execute.Sql("Drop View ColorModalParticleMass");

            // Gives one row per particle and mineral: area and area × density are summed over that
            // particle's modal records. For example, records of 10 and 4 pixels at density 2.5
            // give area 14 and weight 35. A range named 'All' shows only the solid solution name;
            // any other range shows as the solid solution name, ' - ', then the range name.
            Execute.Sql(
            @"CREATE VIEW ColorModalParticleMass AS 
                SELECT mmr.TileSetId, mmr.compositionalrangeid AS MineralId, Grains.ParticleId AS ParticleId,    
                        ccr.colour AS MineralColor,  
                        CASE ccr.NAME  
                                 WHEN 'All' THEN ss.NAME  
                                 ELSE ss.NAME  
                                                   || ' - ' 
                                                   || ccr.NAME 
                        END MineralName, 
                        Sum(mmr.PixelArea) as MinParticleArea, 
                        Sum(mmr.PixelArea * sumspectra.Density) AS MinParticleWeight 

                FROM modalminrecords mmr 
                JOIN solidsolutioncompositionalrange ccr ON mmr.compositionalrangeid = ccr.id 
                JOIN solidsolutioncompositionalrangedefinition crd ON crd.id = ccr.solidsolutioncompositionalrangedefinitionid 
                JOIN solidsolution ss ON ss.id = crd.solidsolutionid 
                JOIN grains ON grains.Id = mmr.GrainId  
                JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId and sumspectra.Tileset_Id = mmr.TilesetId 
                GROUP BY ParticleId, MineralID 
                order by ParticleId");

            Execute.Sql("Drop View ElementalParticleAssay");
            // For each tile set, particle and element, sums area × density × element percentage.
            // One record with area 10, density 3 and percentage 40 adds 1200. The assay join also
            // matches tile set, so assays from another tile set are not mixed in.
            Execute.Sql(
            @"CREATE VIEW ElementalParticleAssay AS  
                SELECT cra.TileSet_Id as TileSetId, Grains.ParticleId AS ParticleId, cra.AtomicNumber, SUM(mmr.PixelArea * sumspectra.Density * cra.Percentage) AS ElementParticleWeight 
                FROM CompositionalRangeAssay cra 
                JOIN modalminrecords mmr ON cra.CompositionalRangeId = mmr.CompositionalRangeId and cra.TileSet_Id = mmr.TileSetId 
                JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId and mmr.TilesetId = sumspectra.TileSet_Id 
                JOIN grains ON grains.Id = mmr.GrainId 
                GROUP BY TileSetId, ParticleId, AtomicNumber 
                Order BY TilesetId, ParticleId, AtomicNumber"
            );

            Execute.Sql("DROP VIEW GrainSize");
            // Not grouped: gives one row per grain and modal record, matched on both grain and
            // compositional range. Area is read from GrainProperty, while weight still comes from
            // the modal record's pixel area times density.
            Execute.Sql(
            @"CREATE VIEW GrainSize AS
                SELECT mmr.TileSetId, g.ParticleId, g.Id as GrainId, mmr.CompositionalRangeId as MineralId, 
	                CASE (sscr.Name)
		                WHEN 'All' then
			                ss.Name
		                ELSE ss.Name || ' - ' || sscr.Name
	                END as MineralName,
	                gp.PixelArea AS AreaMicronSq, mmr.PixelArea * ssm.Density AS Weight
	                FROM GrainProperty gp     
	                JOIN Grains g ON gp.Id = g.Id    
	                JOIN ModalMinRecords mmr ON g.Id = mmr.GrainId AND g.CompositionalRangeId = mmr.CompositionalRangeId    
	                JOIN SolidSolutionCompositionalRange sscr on mmr.CompositionalRangeId = sscr.Id    
	                JOIN SolidSolutionCompositionalRangeDefinition sscrd ON sscrd.Id = sscr.SolidSolutionCompositionalRangeDefinitionId    
	                JOIN SolidSolution ss ON ss.Id = sscrd.SolidSolutionId    
                    JOIN SumSpectrumMetadata ssm ON ssm.CompositionalRangeId = sscr.Id and ssm.TileSet_Id = mmr.TileSetId"
            );

            Execute.Sql("DROP VIEW ParticleFilter");
            // Gives one ungrouped row per modal record with its area and weight. The interpolated
            // piece supplies the tile set condition and a line break before the ORDER BY.
            Execute.Sql(
            @"CREATE VIEW ParticleFilter AS  
               SELECT    mmr.TileSetId, mmr.compositionalrangeid AS MineralId, Grains.ParticleId AS ParticleId,  
                         mmr.PixelArea AS MinParticleArea,  
                        (mmr.PixelArea * sumspectra.Density) AS MinParticleWeight  
                FROM modalminrecords mmr                
                JOIN grains ON grains.Id = mmr.GrainId  
                JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId " +
                // add in TileSetId onto SumSpectrumMetadata must be applied here
                $" and sumspectra.Tileset_Id = mmr.TileSetId {Environment.NewLine}" +
                @"                ORDER BY ParticleId");

            Execute.Sql("DROP VIEW ParticleLiberation");
            // Reads the ParticleSize view for particle area and weight and adds one row per
            // particle mineral property with its liberation columns. The constant 1 in
            // ParticleCount lets a report count particles by summing.
            Execute.Sql(
            @"CREATE VIEW ParticleLiberation AS 
                SELECT ps.TileSetId, ps.ParticleId,  
                pmp.CompositionalRangeId AS MineralId, 
                                CASE (sscr.Name) 
                                WHEN 'All' then 
                                ss.Name 
                                ELSE ss.Name || ' - ' || sscr.Name 
                                END as MineralName, 
                LiberationArea, LiberationAreaCumulative, LiberationPerimeter, LiberationPerimeterCumulative, ps.AreaMicronSq as ParticleArea, Weight as ParticleWeight, 1 as ParticleCount 
                FROM ParticleSize ps 
                JOIN ParticleMineralProperty pmp ON pmp.ParticleId = ps.ParticleId 
                JOIN SolidSolutionCompositionalRange sscr ON sscr.Id = pmp.CompositionalRangeId 
                JOIN SolidSolutionCompositionalRangeDefinition scd ON scd.Id = sscr.SolidSolutionCompositionalRangeDefinitionId 
                JOIN SolidSolution ss ON ss.Id = scd.SolidSolutionId"
            );

            Execute.Sql("DROP VIEW ParticleSize");
            // Totals area and weight per tile set and particle over all of its modal records, so
            // ParticleLiberation sees one size row per particle within a tile set.
            Execute.Sql(
            @"CREATE VIEW ParticleSize AS 
                SELECT mmr.TileSetId, Particles.Id as ParticleId, SUM(mmr.PixelArea) AS AreaMicronSq, SUM(mmr.PixelArea * ssm.Density) AS Weight  
                FROM ModalMinRecords mmr  
                JOIN Grains ON Grains.Id = mmr.GrainID  
                JOIN SumSpectrumMetadata ssm ON ssm.CompositionalRangeID = mmr.CompositionalRangeID" +
                $" and mmr.TileSetId = ssm.TileSet_Id {Environment.NewLine}" +
                @"                JOIN Particles ON Particles.Id = Grains.ParticleId 
                GROUP BY mmr.TileSetId, Particles.Id 
                ORDER BY mmr.TileSetId, Particles.Id, Weight DESC"
            );

            // A new view, created without a prior drop and after ColorModalParticleMass has been
            // recreated. It pairs each particle-mineral mass row with the liberation values for
            // the same particle and compositional range.
            Execute.Sql(
            @"CREATE VIEW MineralParticleLiberation AS 
                SELECT cmpm.TileSetId, cmpm.ParticleId, cmpm.MineralId, cmpm.MineralName, LiberationArea, LiberationAreaCumulative, LiberationPerimeter, LiberationPerimeterCumulative, cmpm.MinParticleArea, cmpm.MinParticleWeight 
                FROM ColorModalParticleMass cmpm 
                JOIN ParticleMineralProperty pmp ON pmp.ParticleId = cmpm.ParticleId and pmp.CompositionalRangeId = cmpm.MineralId"
            );
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
