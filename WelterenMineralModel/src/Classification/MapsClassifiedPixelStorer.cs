/*
 * Buffers per-pixel classification results and writes them to the database in sorted batches.
 * UpdateSpatialData turns each classified point into a PixelClassification and enqueues it under a
 * lock. Once more than 20000 are queued, the queue is swapped for an empty one and the taken batch
 * is written on the caller's thread, inside the externally supplied transaction.
 * ClassificationFinished writes whatever is left, so it has to follow the last UpdateSpatialData
 * call. A second lock serializes the writes, and the two image-generation members do nothing here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using WelterenMineralModel.Measurements.Maps;

namespace WelterenMineralModel.Classification
{
    public class MapsClassifiedPixelStorer : IResultImagesUpdater
    {
        private readonly IXRayDbContext _dbContext;
        private readonly Guid _tileSetId;
        private readonly IDbTransaction _externalTransaction;
        /// <summary>
        /// Not readonly because a full queue is replaced by an empty one when a batch is taken.
        /// </summary>
        private ConcurrentQueue<PixelClassification> _pixelClassifications = new ConcurrentQueue<PixelClassification>();
        private readonly object _lockObj = new object();
        /// <summary>
        /// Serializes database writes so two batches never use the shared context and transaction
        /// at the same time.
        /// </summary>
        private readonly object _writeLock = new object();
        /// <summary>
        /// The count must exceed this value, so a batch is taken once 20001 items are queued.
        /// </summary>
        private const int BatchBufferSize = 20000;

        public MapsClassifiedPixelStorer(IXRayDbContext destinationContext, Guid tileSetId, IDbTransaction externalTransaction)
        {
            _dbContext = destinationContext;
            _tileSetId = tileSetId;
            _externalTransaction = externalTransaction;
        }
        public void UpdateSpatialData(IClassifiedPoint classification)
        {
            var xrayCoordinate = classification.Pixel.XRayCoordinate;          
            var xrayPositionAndSpectrum = classification.Pixel.XrayId as XRayPositionAndSpectrum;
            System.Diagnostics.Trace.Assert(xrayPositionAndSpectrum != null);
            var regionBoundingBox = classification.Pixel.RepresentedRegion.Bounds;
            // Only the pixels of the first included area are stored; First throws
            // InvalidOperationException if the region has no included areas.
            var pixels = classification.Pixel.RepresentedRegion.IncludedAreas.First().Pixels;
            
            var pixelClassification = new PixelClassification(
                xrayPositionAndSpectrum.MeasuredPoint.Id,
                classification.CountRate,
                classification.SpectralMatch,
                classification.MineralConcentrationsNormalised,
                classification.DominantCompositionalRange,
                xrayCoordinate, regionBoundingBox,
                classification.AreaMicronSq,
                pixels
            );
            
            lock (_lockObj)
            {
                _pixelClassifications.Enqueue(pixelClassification);
            }
            ScheduleWriteWhenBufferIsLargeEnough();  
        }

        private void ScheduleWriteWhenBufferIsLargeEnough()
        {
            // The unlocked check keeps the common path free of locking. It is repeated under the
            // lock so that only one of several concurrent callers takes the full queue.
            if (_pixelClassifications.Count > BatchBufferSize)
            {
                ConcurrentQueue<PixelClassification> currentClassifications = null;
                lock (_lockObj)
                {
                    if (_pixelClassifications.Count > BatchBufferSize)
                    {
                        // The swap puts a fresh queue in place; enqueues hold the same lock, so none
                        // land in the old queue after it has been taken.
                        currentClassifications = Interlocked.Exchange(ref _pixelClassifications, new ConcurrentQueue<PixelClassification>());
                    }
                }

                // The write runs outside _lockObj, so other callers keep enqueuing into the new
                // queue while this batch goes to the database.
                if (currentClassifications != null)
                {
                    ScheduleWrite(currentClassifications);
                }
            }
        }

        /// <summary>
        /// The write is synchronous despite the method's name. It copies the collection into a
        /// list, sorts it by MeasuredPointId with SqlGuidComparer, and writes it through a new
        /// BatchPixelClassificationWriter before returning, so the triggering UpdateSpatialData
        /// call blocks until then.
        /// </summary>
        private void ScheduleWrite(IReadOnlyCollection<PixelClassification> pixelClassificationsToWrite)
        {
            var listToWrite = new List<PixelClassification>(pixelClassificationsToWrite.Count);
            listToWrite.AddRange(pixelClassificationsToWrite);

            listToWrite.Sort(new SqlGuidComparer<PixelClassification>(pc => pc.MeasuredPointId));

            lock (_writeLock)
            {
                var writer = new BatchPixelClassificationWriter(_dbContext, _externalTransaction);
                writer.WriteToDb(listToWrite);
            }
        }

        public void GenerateNormalisedImages(IXRayDbContext dbContext, IProgressDisplay progressDisplay, Histogram countRateHistogram)
        {
        }

        /// <summary>
        /// Writes the items still in the current queue, usually fewer than the batch threshold. In
        /// the code here, nothing else stores them.
        /// </summary>
        public void ClassificationFinished()
        {
            ScheduleWrite(_pixelClassifications);
        }

        public void GeneratePorosityImage(Particle[] particles, IProgressDisplay progressDisplay, ICollection<Rectangle> roiRegions)
        {
        }
    }
}
