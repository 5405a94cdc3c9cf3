/*
 * Defines a FluentMigrator migration that builds two read-only SQLite reporting views. Up queues
 * raw SQL that drops and recreates ElementalAssay and then creates ColorModalMass. Both views use
 * common table expressions, so their results are computed on every query and nothing extra is
 * stored. Down offers no way back.
 */
using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// FluentMigrator applies migrations in ascending version order, so this one runs before
    /// ChangeWhiteElementsToColour, whose number 201908051022 is larger.
    /// </summary>
    [Migration(201907241700)]
    public class ReportingViews : MreMigration
    {
        /// <summary>
        /// The statements run in the order they are queued. The DROP must come first because SQLite
        /// rejects CREATE VIEW for a name already in use. ColorModalMass is created without a drop,
        /// so it requires that no view of that name exists yet.
        /// </summary>
        public override void Up()
        {
            // Gives each element's share of the summed Percentage across all ranges, rescaled to
            // 100. The join to Totals has no condition, so every row carries the single grand
            // total.
            // The view of the same name from AddRegionOfInterest is replaced.
            Execute.Sql("DROP VIEW IF EXISTS ElementalAssay");
            // Example: if Fe has Percentage 20 and 10 in two ranges and Si has 30 in one, Total is
            // 60, so Fe gives 30 / 60 * 100 = 50 and Si gives 50. When Total is zero, SQLite
            // returns NULL for the division instead of failing, and an empty table gives no rows.
            Execute.Sql(@"CREATE VIEW ElementalAssay AS
                        WITH
                            Concentrations(AtomicNumber, InterimElementTotal) AS
                             (SELECT AtomicNumber, SUM(Percentage) as InterimElementTotal FROM CompositionalRangeAssay

                                GROUP BY AtomicNumber),
                            Totals(Total) AS
                             (SELECT SUM(Percentage) as Total FROM CompositionalRangeAssay)
                        SELECT AtomicNumber, (InterimElementTotal / Total * 100) as Percentage FROM
                        Concentrations
                        JOIN Totals
                        ORDER BY Percentage DESC");
            // Gives area and weight (area times density) per compositional range, each also as a
            // percentage of the totals. Ranges named 'All' show only the solid solution name. The
            // totals include only ranges that have sum-spectrum metadata.
            Execute.Sql(@"CREATE VIEW ColorModalMass AS 
                        WITH 
                            ConcentrationTotals(CompositionalRangeId, AreaMicronSq, AreaPixel) AS
                            (SELECT CompositionalRangeId, Sum(AreaMicronSq) as AreaMicronSq, Sum(PixelCount) as AreaPixel FROM 
                            ModalMinRecords
                        GROUP BY CompositionalRangeId),
                            DensityCalc(CompositionalRangeId, RangeWeight) AS
                            (SELECT ConcentrationTotals.CompositionalRangeId, SUM(AreaMicronSq * Density) as RangeWeight FROM
                            ConcentrationTotals
                            JOIN SumSpectrumMetadata sumspectra ON ConcentrationTotals.CompositionalRangeId = sumspectra.CompositionalRangeId
                            GROUP BY ConcentrationTotals.CompositionalRangeId),
                            TotalDensity(TotalWeight) AS
                            (SELECT Sum(RangeWeight) as TotalWeight FROM DensityCalc),
                            Total(TotalArea, TotalPixel) AS
                            (SELECT Sum(AreaMicronSq) as TotalArea, Sum(PixelCount) as TotalPixel FROM ModalMinRecords MM
	                        JOIN SumSpectrumMetadata sumspectra ON sumspectra.CompositionalRangeId = MM.CompositionalRangeId)
                            SELECT sumspectra.Tileset_Id as tileSetId, concentrationTotals.CompositionalRangeId as MineralId, ccr.Colour as Color, 
			                        CASE ccr.Name
				                        WHEN 'All' 
					                        THEN ss.Name 
				                        ELSE ss.Name || ' - ' || ccr.Name
                                    END MineralName,
                                    sumSpectra.Density, AreaMicronSq, AreaPixel, AreaMicronSq / TotalArea * 100 as AreaPercent, RangeWeight as Weight, RangeWeight / TotalWeight * 100 as WeightPercent FROM
                        concentrationTotals
                        JOIN SolidSolutionCompositionalRange ccr ON concentrationTotals.CompositionalRangeId = ccr.Id
                        JOIN DensityCalc ON concentrationTotals.CompositionalRangeId = densitycalc.CompositionalRangeId
                        JOIN Total
                        JOIN TotalDensity
                        JOIN SolidSolutionCompositionalRangeDefinition crd ON crd.Id = ccr.SolidSolutionCompositionalRangeDefinitionId
                        JOIN SolidSolution ss ON ss.Id = crd.SolidSolutionId
                        JOIN SumSpectrumMetadata sumspectra ON sumspectra.CompositionalRangeId = ccr.Id
                        ORDER BY AreaPercent DESC");
            
        }

        /// <summary>
        /// Any attempt to migrate down past this version stops with NotImplementedException, which
        /// leaves both views in place.
        /// </summary>
        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
