/*
 * Backfills the maximum-inscribed-circle stage coordinates on grain property rows when no row has
 * them yet. The constructor reads the first tileset's id once, and RebuildRequired uses it to
 * decide whether a rebuild runs. RebuildMaximumInscribedCircleProperties pages through grain
 * properties ordered by Id. For each page it computes coordinates in parallel from the stored
 * perimeter, then writes the page back with per-row UPDATE statements in one transaction before
 * loading the next page.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenMineralModel.MineralDatabase;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace WelterenMineralModel.LogicMigrations
{
    public class CirclePropertiesCalculator
    {
        private IXRayDbContext _dbContext;
        /// <summary>
        /// Rows loaded, computed and committed per pass; e.g. 120000 grains give Ceiling(120000 /
        /// 50000.0) = 3 batches, the last holding 20000.
        /// </summary>
        public const int BatchSize = 50000;
        private readonly Guid? _tilesetId;

        public CirclePropertiesCalculator(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
            // Only the first tileset is used; with no tileset this is null, which makes
            // RebuildRequired false, so _tilesetId.Value in the rebuild is never reached.
            _tilesetId = _dbContext.TileSets.FirstOrDefault()?.Id;
        }

        public bool RebuildRequired
        {
            get
            {
                if (_tilesetId == null) return false;

                var sql = " WHERE MaximumInscribedCircleStageX is not null and MaximumInscribedCircleStageY is not null ";
                // A rebuild runs only when no row has both coordinates set, so a single populated
                // row counts as already migrated.
                return _dbContext.GetRowCount<GrainProperties>(sql) == 0;
            }
        }

        public void RebuildMaximumInscribedCircleProperties()
        {
            if (!RebuildRequired) return;
            var centroidFromPerimeterService = new PixelPereimeterStageCoordinateCalculator(_dbContext, _tilesetId.Value);
            
            int batchCount = (int)Math.Ceiling(_dbContext.GrainProperties.Count() / (double)BatchSize);
            for (var b = 0; b < batchCount; b++)
            {
                var property = Getbatch(b, BatchSize);


                // Each iteration assigns only to its own grain object, but the one coordinate
                // service instance is called from several threads at once.
                Parallel.ForEach(property, grainProperty =>
                {
                    StageCentroidCoordinates results = centroidFromPerimeterService.GetStageCentroidFromPixelPerimeter(grainProperty.Perimeter);
                    grainProperty.MaxInscribedCircleStageCoordinates = results.CentroidStageCoordinates;
                });

                // Writing before fetching the next page keeps one batch in memory; rows are loaded
                // with AsNoTracking, so results reach the database only through this explicit
                // update.
                WriteData(property);
            }
        }

        private List<GrainProperties> Getbatch(int page, int batchSize)
        {
            // Ordering by Id gives Skip/Take a fixed row order across pages, and the update never
            // changes Id, so pages do not shift between batches.
            return _dbContext.GrainProperties.AsNoTracking().OrderBy(g => g.Id)
                .Skip(page * batchSize).Take(batchSize).ToList(); ;

        }

        private void WriteData(List<GrainProperties> objectsToFix)
        {
            // One transaction per batch: a failure before Commit leaves that batch unchanged while
            // earlier batches stay committed.
            using (var transaction = _dbContext.OpenConnectionAndBeginTransaction())
            {
                using (var command = _dbContext.DbConnection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // Both parameters are created once and reused for every row; only their values
                    // and the command text change per row.
                    var stageXParameter = command.CreateParameter();
                    stageXParameter.ParameterName = "@stageX";
                    command.Parameters.Add(stageXParameter);

                    var stageYParameter = command.CreateParameter();
                    stageYParameter.ParameterName = "@stageY";
                    command.Parameters.Add(stageYParameter);

                    foreach (var model in objectsToFix)
                    {
                        if (model == null) continue;

                        string sql = $@"
                        UPDATE grainproperty 
                        SET 
                            MaximumInscribedCircleStageX = @stageX, 
                            MaximumInscribedCircleStageY = @stageY
                        WHERE 
                            Id = {DatabaseGuidFactory.AsHexSqlReady(model.Id)}";

                        stageXParameter.Value = model.MaxInscribedCircleStageCoordinates.X;
                        stageYParameter.Value = model.MaxInscribedCircleStageCoordinates.Y;
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }
    }
}
