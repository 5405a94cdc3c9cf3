/*
 * Creates the ParticleSize database view, which sums each particle's grain areas and its
 * density-weighted areas, and lists particles heaviest first.
 */
using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201908051417)]
    public class AddParticleSizeDbView : MreMigration
    {
        /// <summary>
        /// ParticleModal joins each grain's modal record to its particle, and to a density through
        /// the compositional range, so Weight is area times density. Totals yields a single row, so
        /// the cross join with it does not change the grouped sums.
        /// </summary>
        private const string CreateSql = @"CREATE VIEW ParticleSize AS
WITH
	ParticleModal(ParticleId, CompositionalRangeId, AreaMicronSq, Density, Weight) AS
		(SELECT Particles.Id as ParticleID, mmr.CompositionalRangeId, mmr.AreaMicronSq, ssm.Density, mmr.AreaMicronSq * ssm.Density AS Weight FROM ModalMinRecords mmr
		JOIN Grains ON Grains.Id = mmr.GrainID
		JOIN SumSpectrumMetadata ssm ON ssm.CompositionalRangeID = mmr.CompositionalRangeID
		JOIN Particles ON Particles.Id = Grains.ParticleId),
	Totals(TotalArea, TotalWeight) AS
		(SELECT SUM(AreaMicronSq) AS TotalArea, SUM(Weight) AS TotalWeight FROM
			ParticleModal)
			
	SELECT ParticleId, SUM(AreaMicronSq) AS AreaMicronSq, SUM(Weight) AS Weight FROM 
	ParticleModal, Totals
	GROUP BY ParticleId
	ORDER BY Weight DESC";

        public override void Up()
        {
            Execute.Sql(CreateSql);
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
