/*
 * Builds the reporting views that total mineral area and weight per particle from ModalMinRecords,
 * Grains, Particles and the solid-solution tables. Weight always means pixel area times the
 * Density stored in SumSpectrumMetadata for the compositional range. Each view comes from its own
 * raw SQL statement, and their order matters. ParticleSize is dropped and recreated before
 * ParticleLiberation, which selects from it. ParticleLiberation also reads
 * ParticleMineralProperty, a table created by an earlier migration.
 */
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201909260722)]
    public class ReportingFilters : MreMigration
    {
        public override void Up()
        {
            // Drops ColorModalMass; the particle-level ColorModalParticleMass below is created in
            // its place.
            Execute.Sql("DROP VIEW ColorModalMass");
            // Groups by particle and mineral, so each row totals one mineral's area and weight
            // within one particle. The CASE shows only the solid-solution name when the range is
            // called 'All', and 'Solution - Range' otherwise.
            Execute.Sql($@"CREATE VIEW ColorModalParticleMass AS
                SELECT  mmr.TileSetId, mmr.compositionalrangeid AS MineralId, Grains.ParticleId AS ParticleId,   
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
                JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId
				GROUP BY ParticleId, MineralID
                order by ParticleId");
            // Scales each modal record's area times density by the element's Percentage, then sums
            // per tile set, particle and atomic number. For example, 10 area units at density 2
            // with a Percentage of 0.5 add 10 to that element's total.
            Execute.Sql($@"CREATE VIEW ElementalParticleAssay AS 
                SELECT cra.TileSet_Id as TileSetId, Grains.ParticleId AS ParticleId, cra.AtomicNumber, Sum(mmr.PixelArea * sumspectra.Density * cra.Percentage) AS ElementParticleWeight
                FROM CompositionalRangeAssay cra
                JOIN modalminrecords mmr ON cra.CompositionalRangeId = mmr.CompositionalRangeId
                JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId
                JOIN grains ON grains.Id = mmr.GrainId
				GROUP BY TileSetId, ParticleId, AtomicNumber
				ORDER BY TileSetId, ParticleId, AtomicNumber");
            // Lists every compositional range with its colour and display name, sorted by name,
            // and reads no measurement data.
            Execute.Sql($@"CREATE VIEW ColorMinRecords AS  
                SELECT sscr.Id as MineralId, sscr.Colour as MineralColor,  
                            CASE sscr.Name 
                                WHEN 'All'  
                                    THEN ss.Name  
                                ELSE ss.Name || ' - ' || sscr.Name 
                            END MineralName
                FROM SolidSolutionCompositionalRange AS sscr
                JOIN SolidSolutionCompositionalRangeDefinition ssrd ON ssrd.Id = sscr.SolidSolutionCompositionalRangeDefinitionId
                JOIN SolidSolution ss ON ss.Id = ssrd.SolidSolutionId
                ORDER BY MineralName");
            // Gives one row per grain. Joining on both GrainId and CompositionalRangeId keeps only
            // the modal record for the grain's own mineral, which pairs its GrainProperty area
            // with its weight.
            Execute.Sql($@"CREATE VIEW GrainSize AS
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
	                JOIN SumSpectrumMetadata ssm ON ssm.CompositionalRangeId = sscr.Id");
            // The existing ParticleSize view has to be dropped before it can be created again with
            // the definition below.
            Execute.Sql($@"Drop View ParticleSize");
            // Totals sums area and weight over all modal records in the database, not per tile
            // set, so each percentage is a share of that grand total. A particle with 50 of 200
            // total area gets an AreaPercent of 25.
            Execute.Sql($@"CREATE VIEW ParticleSize AS 
                WITH ParticleModal(ParticleId, CompositionalRangeId, AreaMicronSq, Density, Weight) AS 
                (SELECT Particles.Id as ParticleID, mmr.CompositionalRangeId, mmr.PixelArea AS AreaMicronSq, ssm.Density, mmr.PixelArea * ssm.Density AS Weight FROM ModalMinRecords mmr 
                JOIN Grains ON Grains.Id = mmr.GrainID 
                JOIN SumSpectrumMetadata ssm ON ssm.CompositionalRangeID = mmr.CompositionalRangeID 
                JOIN Particles ON Particles.Id = Grains.ParticleId), Totals(TotalArea, TotalWeight) AS 
                (SELECT SUM(AreaMicronSq) AS TotalArea, SUM(Weight) AS TotalWeight FROM ParticleModal) 
                SELECT ParticleId, SUM(AreaMicronSq) AS AreaMicronSq, SUM(AreaMicronSq) / TotalArea * 100 AS AreaPercent, SUM(Weight) AS Weight, SUM(Weight) / TotalWeight * 100 AS WeightPercent FROM ParticleModal, Totals 
                GROUP BY ParticleId 
                ORDER BY Weight DESC");
            // This view is not grouped, unlike ColorModalParticleMass, so it returns one row per
            // modal record for filtering at row level.
            Execute.Sql($@"CREATE VIEW ParticleFilter AS 
                SELECT    mmr.TileSetId, mmr.compositionalrangeid AS MineralId, Grains.ParticleId AS ParticleId, 
                        mmr.PixelArea AS MinParticleArea, 
                        (mmr.PixelArea * sumspectra.Density) AS MinParticleWeight 
                FROM modalminrecords mmr               
                JOIN grains ON grains.Id = mmr.GrainId 
                JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId 
                ORDER BY ParticleId ");
            // Takes TileSetId from Particles rather than from the modal record, and returns only
            // the ids that link each grain to its particle and mineral.
            Execute.Sql($@"CREATE VIEW ElementalParticleDeportment AS 
                SELECT p.TileSetId AS TileSetId, grains.ParticleId AS ParticleId, grains.Id as GrainId, mmr.CompositionalRangeId as MineralId
                FROM modalminrecords mmr 
                JOIN Grains ON Grains.Id = mmr.GrainId				
				JOIN Particles p ON p.Id = Grains.ParticleId");
            // Joins ParticleSize to ParticleMineralProperty, so each row carries the particle's
            // total area and weight next to one mineral's liberation values. The constant 1 as
            // ParticleCount lets a report count particles by summing the column.
            Execute.Sql($@"CREATE VIEW ParticleLiberation AS
                SELECT TileSetId, ps.ParticleId, 	
		                pmp.CompositionalRangeId AS MineralId,
                                CASE (sscr.Name)
	                                WHEN 'All' then
		                                ss.Name
	                                ELSE ss.Name || ' - ' || sscr.Name
                                END as MineralName,
                LiberationArea, LiberationAreaCumulative, LiberationPerimeter, LiberationPerimeterCumulative, ps.AreaMicronSq as ParticleArea, Weight as ParticleWeight, 1 as ParticleCount
                FROM ParticleSize ps
                JOIN Particles p ON p.Id = ps.ParticleId
                JOIN ParticleMineralProperty pmp ON pmp.ParticleId = ps.ParticleId
                JOIN SolidSolutionCompositionalRange sscr ON sscr.Id = pmp.CompositionalRangeId
                JOIN SolidSolutionCompositionalRangeDefinition scd ON scd.Id = sscr.SolidSolutionCompositionalRangeDefinitionId
                JOIN SolidSolution ss ON ss.Id = scd.SolidSolutionId");
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
