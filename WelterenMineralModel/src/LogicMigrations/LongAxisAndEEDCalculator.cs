/*
 * Backfills long-axis and equivalent-ellipse values for particles and grains from their stored
 * pixel perimeters. The constructor reads the first tileset's BSE pixel spacing, and
 * RebuildRequired checks it and the particle table. The rebuild loads particles and starts
 * computing them on a background task, then loads grains and starts a second task, so the grain
 * query overlaps the particle computation. Each write step waits for its task, then updates one
 * table inside a single transaction with per-row UPDATE statements.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace WelterenMineralModel.LogicMigrations
{
    public class LongAxisAndEEDCalculator
    {
        private IXRayDbContext _dbContext;
        /// <summary>
        /// Null when there is no tileset, which makes RebuildRequired false.
        /// </summary>
        private readonly double? _pixelResolution;

        public LongAxisAndEEDCalculator(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
            _pixelResolution = _dbContext.TileSets.Select(ts => new { BsePixelSpacingMicrons = ts.BsePixelSpacingMicrons})
                .FirstOrDefault()?.BsePixelSpacingMicrons;
        }

        /// <summary>
        /// Carries one row's id, area and perimeter JSON into the computation and its two results
        /// out to WriteData; each instance is written by only one loop index.
        /// </summary>
        private sealed class ObjectToFix
        {
            public Guid Id { get; set; }

            /// <summary>
            /// Filled from grain PixelArea or particle PixelAreaIncludingInternalPorosity and
            /// passed on as AreaMicronsSquared to the size calculator.
            /// </summary>
            public double PixelAreaMicronsSquared { get; set; }

            public string PerimeterEncodedAsJson { private get; set; }

            /// <summary>
            /// Deserializes the JSON anew on every read; RecomputeSizeForParticleOrGrain reads it
            /// once per object.
            /// </summary>
            public Point[] Perimeter => JsonConvert.DeserializeObject<Point[]>(PerimeterEncodedAsJson);

            public double LongAxis { get; set; }

            /// <summary>
            /// Written to EquivalentEllipseLength for particles and EquivalentEllipseSizeMicrons
            /// for grains.
            /// </summary>
            public double EquivalentEllipseMinorAxis { get; set; }
            
        }
        public bool RebuildRequired
        {
            get
            {
                if (_pixelResolution == null) return false;

                var sql = " WHERE LongAXIS is not null";
                // Only the particle table is checked; grains are rebuilt whenever no particle
                // composition row has a long axis, whatever the grain columns hold.
                return _dbContext.GetRowCount<ParticleCompositionProperty>(sql) == 0;
            }
        }
        public void RebuildLongAxisAndEED()
        {
            if (!RebuildRequired) return;

            // RebuildRequired returning true guarantees _pixelResolution has a value here.
            MicronsPerPixel pixelResolution = StronglyTypedDouble<MicronsPerPixel>.Create(_pixelResolution.Value);

            ObjectToFix[] particlesToFix = RetrieveParticlesToFix();
            // Started before grains are retrieved so that the grain query runs while particle
            // metrics are computed.
            var particleTask = Task.Factory.StartNew(() =>
            {
                ComputeSizeMetrics(pixelResolution, particlesToFix);
            });

            ObjectToFix[] grainsToFix = RetrieveGrainsToFix();
            var grainsTask = Task.Factory.StartNew(() =>
            {
                ComputeSizeMetrics(pixelResolution, grainsToFix);
            });

            // Particles are written first; grain computation keeps running meanwhile and is waited
            // on only in the next call.
            WriteUpdatedParticleData(particlesToFix, particleTask);
            WriteUpdatedGrainData(grainsToFix, grainsTask);
        }

        private void WriteUpdatedGrainData(ObjectToFix[] grainsToFix, Task grainsTask)
        {
            // Wait rethrows a failed computation as an AggregateException, so a failure stops
            // before this table is updated.
            grainsTask.Wait();
            if (grainsTask.Status == TaskStatus.RanToCompletion)
            {
                this.WriteData<GrainProperties>(grainsToFix, "LongAxisMicrons", "EquivalentEllipseSizeMicrons");
            }
        }

        private void WriteUpdatedParticleData(ObjectToFix[] particlesToFix, Task particleTask)
        {
            // A failing particle computation throws here, before either table is written.
            particleTask.Wait();
            if (particleTask.Status == TaskStatus.RanToCompletion)
            {
                this.WriteData<ParticleCompositionProperty>(particlesToFix, "LongAxis", "EquivalentEllipseLength");
            }
        }

        private ObjectToFix[] RetrieveGrainsToFix()
        {
            var query = _dbContext.GrainProperties.AsNoTracking()
                .Where(g => g.Id != Guid.Empty);

            // Only id, area and perimeter columns are fetched; the null-perimeter filter runs in
            // memory after ToList, so such grains are left without updated values.
            ObjectToFix[] objectsToFix = query.Select(g => new {Id = g.Id, PixelArea = g.PixelArea, PerimeterData = g._rawPerimeterData})
                .ToList()
                .Where(p => p.PerimeterData != null)
                .Select(o => new ObjectToFix
                {
                    Id = o.Id,
                    PixelAreaMicronsSquared = o.PixelArea,
                    PerimeterEncodedAsJson = o.PerimeterData,
                }).ToArray();
            return objectsToFix;
        }

        private ObjectToFix[] RetrieveParticlesToFix()
        {
            // Particles without a composition property are excluded because results go to the
            // ParticleCompositionProperty table, whose Id is matched against the particle Id in
            // WriteData.
            var query = _dbContext.Particles().AsNoTracking()
                .Include(p => p.CompositionProperty)
                .Include(p => p.PropertyData).Where(p => p.CompositionProperty != null)
                .Where(p => p.Id != Guid.Empty);

            ObjectToFix[] objectsToFix = query.Select(p => new { Id = p.Id, PixelArea = p.PropertyData.PixelAreaIncludingInternalPorosity, PerimeterData = p.PropertyData._rawPerimeterData })
                .ToList()
                .Where(p => p.PerimeterData != null)
                .Select(o => new ObjectToFix
                {
                    Id = o.Id,
                    PixelAreaMicronsSquared = o.PixelArea,
                    PerimeterEncodedAsJson = o.PerimeterData,
                }).ToArray();
            return objectsToFix;
        }

        private void WriteData<T>(ObjectToFix[] updatedValues, string longAxisColumnName, string eedColumnName)
        {
            string tableName;
            // The table name comes from a [Table] attribute on T when present, otherwise from the
            // class name itself.
            TableAttribute nameAttr = (TableAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(TableAttribute));
            if (nameAttr != null)
            {
                tableName = nameAttr.Name;
            }
            else
            {
                tableName = typeof(T).Name;
            }

            using (var transaction = _dbContext.OpenConnectionAndBeginTransaction())
            {
                using (var command = _dbContext.DbConnection.CreateCommand())
                {
                    command.Transaction = transaction;

                    var longAxisParameter = command.CreateParameter();
                    longAxisParameter.ParameterName = "@longAxis";
                    command.Parameters.Add(longAxisParameter);

                    var eedParameter = command.CreateParameter();
                    eedParameter.ParameterName = "@eed";
                    command.Parameters.Add(eedParameter);

                    foreach (ObjectToFix updatedValue in updatedValues)
                    {
                        // Table and column names come from the callers' fixed strings; the two
                        // values are bound through parameters and the Id is inlined as a hex
                        // literal.
                        string sql = $@"
UPDATE {tableName} 
SET 
    {longAxisColumnName} = @longAxis, 
    {eedColumnName} = @eed
WHERE 
    Id = {DatabaseGuidFactory.AsHexSqlReady(updatedValue.Id)}";
                        longAxisParameter.Value = updatedValue.LongAxis;
                        eedParameter.Value = updatedValue.EquivalentEllipseMinorAxis;
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        private void ComputeSizeMetrics(MicronsPerPixel pixelResolution, ObjectToFix[] objectsToFix)
        {
            // Each index is passed to the delegate once; the delegate writes only its own array
            // element, so the threads need no shared state beyond the read-only resolution.
            objectsToFix.Length.RunForLoopInParallelUsingThreads(i =>
            {
                RecomputeSizeForParticleOrGrain(pixelResolution, objectsToFix, i);
            }, null, 0, 32);
        }

        private static void RecomputeSizeForParticleOrGrain(MicronsPerPixel pixelResolution, ObjectToFix[] objectsToFix, int i)
        {
            ObjectToFix objectToFix = objectsToFix[i];
            Point[] perimeterPixels = objectToFix.Perimeter;
            AreaMicronsSquared area = StronglyTypedDouble<AreaMicronsSquared>.Create(objectToFix.PixelAreaMicronsSquared);
            SizeMetricsBase results = ImageProcessing.SizeMetricsCalculator.CalculateSizeMetrics(pixelResolution, perimeterPixels, area);
            // Unwraps the strongly typed results into plain doubles for the parameter values.
            objectToFix.LongAxis = results.LongAxis.Value;
            objectToFix.EquivalentEllipseMinorAxis = results.EquivalentEllipseMinorAxis.Value;
        }
    }
}
